/*
 * Reads a text value from a window by walking its UI Automation tree. At each level it takes the
 * first direct child whose control type matches that level's rule. It then reads the ValuePattern
 * of the element it reaches. A missing level, a missing pattern or any exception returns null. The
 * failure is logged only when writeFailPaths is set.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>One level of an automation path: the first child of this control type.</summary>
public class AutomationNodeRule
{
    public AutomationNodeRule(ControlType controlType)
    {
        ControlType = controlType;
    }

    public ControlType ControlType { get; }
}

/// <summary>Follows a window's UI Automation tree one rule a level and reads the text value of the last element.</summary>
public class AutomationPath
{
    private readonly IReadOnlyList<AutomationNodeRule> rules;
    private readonly ILogger logger;
    private readonly bool writeFailPaths;

    public AutomationPath(IEnumerable<AutomationNodeRule> rules, ILogger logger, bool writeFailPaths)
    {
        // The rules are copied once into an array, so later changes to the source sequence do not
        // affect this path.
        this.rules = rules.ToArray();
        this.logger = logger;
        this.writeFailPaths = writeFailPaths;
    }

    public string GetTextValue(nint windowHandle)
    {
        try
        {
            var element = AutomationElement.FromHandle(windowHandle);
            // With no rules, the window's own element is read. Each level searches only direct
            // children, and the first match wins among siblings of the same type.
            for (var level = 0; level < rules.Count; level++)
            {
                var child = element.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, rules[level].ControlType));
                if (child == null)
                {
                    if (writeFailPaths)
                    {
                        logger.LogInformation("Automation path broke at level {Level}: no {ControlType} child", level, rules[level].ControlType.ProgrammaticName);
                    }

                    // The walk stops at the first level without a match.
                    return null;
                }

                element = child;
            }

            // An element that does not support ValuePattern gives null rather than an error.
            return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) ? ((ValuePattern)pattern).Current.Value : null;
        }
        catch (Exception exception)
        {
            if (writeFailPaths)
            {
                logger.LogInformation(exception, "Automation path failed for window {WindowHandle}", windowHandle);
            }

            // Every failure, such as a window that has closed, ends as null, so callers need only
            // a null check.
            return null;
        }
    }
}
