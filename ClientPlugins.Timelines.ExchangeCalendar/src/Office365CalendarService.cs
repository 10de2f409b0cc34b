/*
 * Fetches Office 365 calendars, their items and the time zone setting through the data access API,
 * renewing shared credentials before each request. Every public path calls
 * AuthenticateAndLoadAuthChangeAsync first, then passes the shared credentials' access token to
 * the API. When a renewal happens and a timeline is supplied, the fresh token data is copied onto
 * that timeline and the timeline is saved before the request continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
  private readonly Office365Authentication _authentication;
  private readonly Office365Credentials _globCredentials;
  private readonly TimelinesMessageClient _timelinesMessageClient;
  private readonly DataAccessApi _dataAccessApi;

  public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
                                  TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
  {
    _globCredentials = globCredentials;
    _authentication = authentication;
    _timelinesMessageClient = timelinesMessageClient;
    _dataAccessApi = dataAccessApi;
  }

  public IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
    DateTime from,
    DateTime to,
    ExchangeCalendarTimeline? timeline = null)
  {
    // Returning the local iterator defers all work, authentication included, until the caller
    // begins enumerating.
    return StreamDataAsync();

    async IAsyncEnumerable<CalendarWithItems> StreamDataAsync()
    {
      await AuthenticateAndLoadAuthChangeAsync(timeline);

      var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken);

      var selectedCalendars = timeline?.SelectedCalendars;
      // With no selection, only calendars flagged as default are used; selected ids that match no
      // fetched calendar are simply skipped.
      var filteredCalendars = !EnumerableHelper.IsNullOrEmpty(selectedCalendars)
        ? calendars.Where(c => selectedCalendars!.Contains(c.Id)).ToList()
        : calendars.Where(c => c.IsDefault).ToList();
      foreach (var calendar in filteredCalendars)
      {
        // All items of one calendar are collected before that calendar is yielded, so each result
        // carries its complete item list.
        var calendarItems = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();
        yield return new CalendarWithItems(calendar, calendarItems);
      }
    }

    async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime rangeFrom, DateTime rangeTo)
    {
      await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken,
                                                   calendarId,
                                                   rangeFrom,
                                                   rangeTo)
                                                 .ConfigureAwait(true))
      {
        yield return item;
      }
    }
  }

  public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
  {
    await AuthenticateAndLoadAuthChangeAsync(timeline);
    return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken);
  }

  public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
  {
    var calendars = await GetCalendars();
    // Default calendars start checked, and a calendar without a color gets the default calendar
    // color.
    return calendars.Select(
      c => new Office365CalendarViewModelItem
      {
        Id = c.Id, Name = c.Name, IsChecked = c.IsDefault,
        CalendarColor =
          ClientColorHelper.FromArgb((c.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : c.Color).ToArgb())
      }).ToArray();
  }

  public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
  {
    await AuthenticateAndLoadAuthChangeAsync(timeline);
    return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken);
  }

  private async Task AuthenticateAndLoadAuthChangeAsync(ExchangeCalendarTimeline? timeline,
    CancellationToken cancellationToken = default)
  {
    var minutesToExpire = TimeSpan.FromMinutes(minutes: 10);
    // Renewal happens when the token expires within ten minutes: checked at 12:00, a token valid
    // until 12:05 is renewed because 12:05 is before 12:10, while one valid until 12:15 is kept.
    if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(minutesToExpire))
    {
      // Without a token cache there is nothing to refresh from, so full authentication runs
      // instead of a silent refresh.
      if (_globCredentials.SerializedTokenCache is null)
      {
        await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(true);
      }
      else
      {
        await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken).ConfigureAwait(true);
      }

      // The timeline is updated only after a renewal, so an unchanged token never triggers a save.
      if (timeline is not null)
      {
        UpdateTimelineWithNewCredentials(timeline);
      }
    }
  }

  private void UpdateTimelineWithNewCredentials(ExchangeCalendarTimeline timeline)
  {
    timeline.AccessToken = _globCredentials.AccessToken;
    timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
    // Each cache byte becomes one int; this relies on the authentication step above having set the
    // cache.
    timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(b => (int)b).ToArray();
    timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

    // Result blocks until the save completes, and the returned timestamp is then stored on the
    // timeline.
    var result =
      _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None)
        .Result; // Timeline should be saved after new authentication
    timeline.Timestamp = result.Timestamp;
  }
}
