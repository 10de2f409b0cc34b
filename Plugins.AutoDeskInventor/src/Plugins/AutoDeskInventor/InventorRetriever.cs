/*
 * Reports the document open in a running target application by attaching to its COM object and
 * reading the active document through late-bound dynamic calls. GetDocumentInfo wraps
 * GetActiveDocument and caches each result per process id, so a busy COM server can still be
 * answered with the last known document. Member names for the dynamic calls come from StringTable.
 * Each call site is built once and then reused from a static field in BindingSites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.CSharp.RuntimeBinder;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerProcess)]
public class InventorRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Standard COM HRESULT for a busy server asking the caller to retry later; it is compared
    /// after casting ErrorCode to uint.
    /// </summary>
    private const uint RpcServerCallRetryLater = 0x8001000A;
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, StringTable.GetString(35582), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when the string check on the file name is true. DocumentGroupName comes from a
    /// static Path method applied to the name, and DocumentName is the name itself. Exceptions
    /// propagate.
    /// </summary>
    private DocumentInfo GetActiveDocument()
    {
        object application = null;
        try
        {
            application = MarshalEx.GetActiveObject(StringTable.GetString(35573));
            // Each COM object is passed through a static ReflectionDynamicWrapperExtension method,
            // and members are then read from that wrapper.
            object applicationWrapper = InvokeStatic(ref BindingSites.WrapperInvokeSite, 35473, typeof(ReflectionDynamicWrapperExtension), application);
            object activeObject = GetMember(ref BindingSites.ActiveObjectSite, 35552, applicationWrapper);
            object documentWrapper = InvokeStatic(ref BindingSites.DocumentWrapperSite, 35473, typeof(ReflectionDynamicWrapperExtension), activeObject);
            object fileName = GetMember(ref BindingSites.ObjectNameSite, 35468, documentWrapper);
            // Calls a static string method on the file name and returns no document when its
            // result is true.
            if (IsTrue(ref BindingSites.IsFalseSite, InvokeStatic(ref BindingSites.NameInvokeSite, 35519, typeof(string), fileName)))
            {
                return null;
            }
            DocumentInfo documentInfo = new DocumentInfo();
            documentInfo.DocumentGroupName = ConvertToString(ref BindingSites.ConvertToStringSite, InvokeStatic(ref BindingSites.PathCombineSite, 35505, typeof(Path), fileName));
            documentInfo.DocumentName = ConvertToString(ref BindingSites.ConvertNameSite, fileName);
            documentInfo.DocumentType = StringTable.GetString(35493);
            return documentInfo;
        }
        finally
        {
            // Runs on success and on failure. If GetActiveObject threw, application is still null
            // and nothing is released.
            if (IsTrue(ref BindingSites.IsNullSite, NotEqual(ref BindingSites.ComparisonSite, application, null)))
            {
                ReleaseComObject(ref BindingSites.ReleaseComObjectSite, 35413, application);
            }
        }
    }
    /// <summary>
    /// Last document seen per process key, including null results. Calls can overlap, so it is only
    /// touched under lock.
    /// </summary>
    private readonly Dictionary<string, DocumentInfo> documents = new Dictionary<string, DocumentInfo>();

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        // A missing process id maps to the empty-string key, so every such process shares one
        // entry.
        string processKey = application.ProcessId?.ToString() ?? string.Empty;
        try
        {
            DocumentInfo documentInfo = GetActiveDocument();
            lock (documents)
            {
                // Overwrites the previous entry, so a later busy reply returns the latest answer.
                documents[processKey] = documentInfo;
            }
            return documentInfo;
        }
        catch (COMException exception) when ((uint)exception.ErrorCode == RpcServerCallRetryLater)
        {
            // Inventor is busy: answer with the last document known for this process
            lock (documents)
            {
                // For example, a busy reply for process 1234 returns what the last successful call
                // stored under "1234", or null if none.
                return documents.GetValueOrDefault(processKey);
            }
        }
        catch (COMException)
        {
            // Other COM failures give no document and leave the cache unchanged. Non-COM
            // exceptions are not caught.
            return null;
        }
    }

    /// <summary>
    /// Calls a static method of type with one dynamic argument. nameId is read only when the site
    /// is first created, so each site must always get the same id.
    /// </summary>
    private static object InvokeStatic(ref CallSite<Func<CallSite, Type, object, object>> site, int nameId, Type type, object argument)
    {
        if (site == null)
        {
            // The first argument flags make the binder treat the Type value as a static type and
            // look up a static member.
            site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, StringTable.GetString(nameId), null, typeof(InventorRetriever), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        }
        return site.Target(site, type, argument);
    }

    private static object GetMember(ref CallSite<Func<CallSite, object, object>> site, int nameId, object target)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, StringTable.GetString(nameId), typeof(InventorRetriever), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        }
        return site.Target(site, target);
    }

    private static bool IsTrue(ref CallSite<Func<CallSite, object, bool>> site, object value)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(InventorRetriever), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        }
        return site.Target(site, value);
    }

    /// <summary>
    /// Evaluates left != right dynamically, with right flagged as a constant like the null passed
    /// here.
    /// </summary>
    private static object NotEqual(ref CallSite<Func<CallSite, object, object, object>> site, object left, object right)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(InventorRetriever), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
            }));
        }
        return site.Target(site, left, right);
    }

    /// <summary>
    /// Dynamic conversion to string, which throws at run time if no conversion exists.
    /// </summary>
    private static string ConvertToString(ref CallSite<Func<CallSite, object, string>> site, object value)
    {
        if (site == null)
        {
            site = CallSite<Func<CallSite, object, string>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(string), typeof(InventorRetriever)));
        }
        return site.Target(site, value);
    }

    /// <summary>
    /// Invokes a named static member of Marshal on comObject and discards the result.
    /// </summary>
    private static void ReleaseComObject(ref CallSite<Action<CallSite, Type, object>> site, int nameId, object comObject)
    {
        if (site == null)
        {
            site = CallSite<Action<CallSite, Type, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, StringTable.GetString(nameId), null, typeof(InventorRetriever), new[]
            {
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
            }));
        }
        site.Target(site, typeof(Marshal), comObject);
    }

    /// <summary>
    /// One cache slot per call position. The helpers fill each slot on first use.
    /// </summary>
    private static class BindingSites
    {
        public static CallSite<Func<CallSite, Type, object, object>> WrapperInvokeSite;
        public static CallSite<Func<CallSite, object, object>> ActiveObjectSite;
        public static CallSite<Func<CallSite, Type, object, object>> DocumentWrapperSite;
        public static CallSite<Func<CallSite, object, object>> ObjectNameSite;
        public static CallSite<Func<CallSite, Type, object, object>> NameInvokeSite;
        public static CallSite<Func<CallSite, object, bool>> IsFalseSite;
        public static CallSite<Func<CallSite, Type, object, object>> PathCombineSite;
        public static CallSite<Func<CallSite, object, string>> ConvertToStringSite;
        public static CallSite<Func<CallSite, object, string>> ConvertNameSite;
        public static CallSite<Func<CallSite, object, object, object>> ComparisonSite;
        public static CallSite<Func<CallSite, object, bool>> IsNullSite;
        public static CallSite<Action<CallSite, Type, object>> ReleaseComObjectSite;
    }
}
