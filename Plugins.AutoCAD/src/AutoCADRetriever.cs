/*
 * Reports the active AutoCAD drawing for a tracked acad window by querying the running AutoCAD
 * application over COM. GetDocumentInfo reads the active document's name and full path and stores
 * the result per window title. When AutoCAD answers that it is busy, it returns the stored result
 * instead.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Plugins.AutoCAD
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache)]
    public class AutoCADRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// Compared after casting ErrorCode to uint, since COMException.ErrorCode is a signed int.
        /// </summary>
        private const uint RpcServerCallRetryLater = 2147549450u;

        /// <summary>
        /// Ordinal, case-sensitive match, so only a process named exactly "acad" is handled.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application)
            => string.Equals(application.ProcessName, "acad");

        /// <summary>
        /// Last result per window title, written on success and read on busy replies, both under a
        /// lock; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> documentNames = new();

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // A null title becomes the empty key, so all untitled windows share one entry.
            var windowKey = application.WindowTitle ?? string.Empty;
            object autoCad = null;
            try
            {
                autoCad = MarshalEx.GetActiveObject("AutoCAD.Application");
                dynamic activeDocument = ((dynamic)autoCad).ActiveDocument;
                string fullName = activeDocument.FullName;
                // Returns null without touching the cache, so a busy reply later still gets this
                // window's previous drawing.
                if (string.IsNullOrEmpty(fullName))
                {
                    return null;
                }

                var documentInfo = new DocumentInfo
                {
                    DocumentGroupName = activeDocument.Name,
                    DocumentName = fullName,
                    DocumentType = DrawingDocumentType
                };
                lock (documentNames)
                {
                    documentNames[windowKey] = documentInfo;
                }

                return documentInfo;
            }
            catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
            {
                // AutoCAD is busy: answer with the last drawing known for this window
                lock (documentNames)
                {
                    return documentNames.GetValueOrDefault(windowKey);
                }
            }
            catch (COMException)
            {
                // AutoCAD is not running
                return null;
            }
            finally
            {
                if (autoCad != null && Marshal.IsComObject(autoCad))
                {
                    Marshal.ReleaseComObject(autoCad);
                }
            }
        }

        private const string DrawingDocumentType = "Drawing";
    }
}
