/*
 * Holds the groups an import assigns activities to: category groups added by the caller, plus one
 * default group that SetDefaultGroup swaps in. MapOutlookColorToColor turns a category colour
 * index from 0 to 25 into a colour through a fixed RGB table. GetGroup resolves an item's category
 * string against the list and falls back to the default group.
 */
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
    public Group DefaultGroup => _defaultGroup;

    /// <summary>
    /// The default group is also kept in the list, so GetGroup can match it by name like any
    /// category group.
    /// </summary>
    private Group _defaultGroup;

    public void SetDefaultGroup(Group defaultGroup)
    {
        // On a new instance _defaultGroup is null and not in the list, so the first call only
        // adds. Later calls remove the previous default first, so each call replaces the default
        // group instead of adding another.
        if (Contains(_defaultGroup))
            Remove(_defaultGroup);

        _defaultGroup = defaultGroup;
        Add(_defaultGroup);
    }

    /// <summary>
    /// Indexes 0 through 25 map to fixed RGB triples, and any other value throws
    /// ArgumentOutOfRangeException; for example, 3 gives RgbValuesToColor(140, 192, 255).
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
        switch (outlookColor)
        {
            case 0:
                return ColorHelper.RgbValuesToColor(255, 179, 179);
            case 1:
                return ColorHelper.RgbValuesToColor(223, 217, 255);
            case 2:
                return ColorHelper.RgbValuesToColor(180, 204, 255);
            case 3:
                return ColorHelper.RgbValuesToColor(140, 192, 255);
            case 4:
                return ColorHelper.RgbValuesToColor(157, 225, 243);
            case 5:
                return ColorHelper.RgbValuesToColor(255, 223, 140);
            case 6:
                return ColorHelper.RgbValuesToColor(242, 255, 234);
            case 7:
                return ColorHelper.RgbValuesToColor(211, 255, 157);
            case 8:
                return ColorHelper.RgbValuesToColor(227, 246, 202);
            case 9:
                return ColorHelper.RgbValuesToColor(123, 209, 135);
            case 10:
                return ColorHelper.RgbValuesToColor(151, 255, 217);
            case 11:
                return ColorHelper.RgbValuesToColor(151, 255, 234);
            case 12:
                return ColorHelper.RgbValuesToColor(193, 195, 221);
            case 13:
                return ColorHelper.RgbValuesToColor(166, 166, 166);
            case 14:
                return ColorHelper.RgbValuesToColor(169, 169, 169);
            case 15:
                return ColorHelper.RgbValuesToColor(170, 170, 170);
            case 16:
                return ColorHelper.RgbValuesToColor(195, 198, 201);
            case 17:
                return ColorHelper.RgbValuesToColor(125, 203, 238);
            case 18:
                return ColorHelper.RgbValuesToColor(199, 98, 255);
            case 19:
                return ColorHelper.RgbValuesToColor(213, 117, 103);
            case 20:
                return ColorHelper.RgbValuesToColor(237, 160, 255);
            case 21:
                return ColorHelper.RgbValuesToColor(241, 227, 111);
            case 22:
                return ColorHelper.RgbValuesToColor(235, 102, 33);
            case 23:
                return ColorHelper.RgbValuesToColor(248, 91, 95);
            case 24:
                return ColorHelper.RgbValuesToColor(253, 174, 234);
            case 25:
                return ColorHelper.RgbValuesToColor(241, 194, 50);
            default:
                throw new ArgumentOutOfRangeException(nameof(outlookColor));
        }
    }

    public Group GetGroup(string categories)
    {
        // SetDefaultGroup must be called before GetGroup; otherwise this throws.
        if (DefaultGroup == null)
            throw new Exception(@"");

        if (string.IsNullOrEmpty(categories))
            return DefaultGroup;

        // Only the first comma-separated entry is used, after trimming, so "Work, Travel" looks up
        // "Work". The match on DisplayName is exact and case-sensitive, and the first match in
        // list order wins, so a category group that was added earlier outranks a default group
        // with the same name.
        var first = categories.Split(new[] { ',' }, StringSplitOptions.None).First().Trim();

        var group = this.FirstOrDefault(x => x.DisplayName == first);
        // An unmatched name falls back to the default group; no new group is created.
        if (group == null)
            group = DefaultGroup;

        return group;
    }
}
