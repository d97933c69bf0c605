/*
 * Automates Word, Excel and PowerPoint through COM interop to open files hidden and without
 * prompts, and to probe whether a workspace folder needs SharePoint check-in. The IOOfficeHelper
 * singleton hands out WordDoc, ExcelDoc and PowerPointDoc wrappers. Each wrapper starts its own
 * application instance, opens its file lazily on the first read of Doc, and on Dispose closes or
 * checks in the file, releases the COM objects and quits the application. Opening, closing,
 * check-out and check-in calls go through the singleton's two Retry methods, which make up to five
 * attempts and log failures. When an open yields no document or a disconnected COM object, the
 * wrapper rebuilds its application and throws RetryException so the surrounding Retry loop tries
 * again.
 */
using Microsoft.Office.Core;
using Splat;
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Helpers.IO;
using Fennedor.Reactiv.Resources;
using Fennedor.Services;
using IO = Fennedor.Helpers.IO;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;

namespace Fennedor.Reactiv.Helpers
{
    public class IOOfficeHelper : Splat.IEnableLogger
    {
        /// <summary>
        /// Runs once, when the static Instance initialiser builds the only instance, so WINWORD
        /// processes are asked to be killed before any wrapper is created.
        /// </summary>
        private IOOfficeHelper()
        {
            //Closing off all Word processes that have been left open by Reactiv.
            Fennedor.Services.WindowsServices.ServiceManager.Windows.KillProcess("WINWORD", true);
        }

        /// <summary>
        /// Answers whether files under workspaceRoot must be checked in, by writing a throwaway
        /// .tmp file there and asking Word whether it can be checked in. Any failure along the way
        /// gives false rather than an exception: a missing folder, a failed write, or an exception
        /// from Word or from the delete.
        /// </summary>
        public async Task<bool> RequiresSharePointCheckinAsync(string workspaceRoot)
        {
            bool canCheckin;

            try
            {
                //create test file and test if it can be checked in.
                if (IO.Directory.Exists(workspaceRoot) == false)
                {
                    return false;
                }

                DateTime startTime = DateTime.Now;
                // The current tick count gives each probe file its own name inside the workspace
                // folder.
                string testFile = Path.Combine(workspaceRoot, $"TestFile_{DateTime.Now.Ticks}.tmp");

                try
                {
                    await IO.File.WriteAllTextAsync(testFile, "Test File");
                }
                catch
                {
                    return false;
                }

                //Create Word document to test if it can be checked in.
                canCheckin = false;
                // The file is opened as a non-Word file, so OpenDoc uses the plain-text format.
                // TestFile forces neither a check-out here nor a check-in on Dispose; those happen
                // only if AppInfo says check-in is required, and even then Dispose skips CheckIn
                // for the .tmp extension.
                using (var file = new WordDoc(testFile, openAsReadOnly: false, isWordDoc: false, assumeCheckInType: OfficeDoc.AssumeCheckInType.TestFile))
                {
                    if (file != null && file.Doc != null)
                    {
                        // The lambda returns a value, so the generic Retry is chosen. Its result
                        // is Word's answer, or false once all five attempts have thrown. Reading
                        // file.Doc here is what actually opens the test file.
                        canCheckin = Retry(() => file.Doc.CanCheckin(), testFile);
                    }
                }

                // Runs after the using block, so Word has already closed and released the file
                // before it is deleted.
                await IO.File.DeleteAsync(testFile);
                this.Log().Info($"{nameof(RequiresSharePointCheckinAsync)}| Duration={DateTime.Now - startTime}");
            }
            catch (Exception)
            {
                return false;
            }

            return canCheckin;
        }

        /// <summary>
        /// Word's auto-detect format is used only when ReactivSuite recognises the path as a Word
        /// file; otherwise the file is read as text. No SharePoint folder is assumed, so check-out
        /// follows AppInfo alone.
        /// </summary>
        public WordDoc OpenWordDoc(string path, bool openAsReadOnly = true)
        {
            return OpenDocFile(path, openAsReadOnly, assumeSharePointFolder: false, isWordDoc: ReactivSuite.IsWordFile(path));
        }

        public WordDoc OpenDocFile(string path, bool openAsReadOnly = true)
        {
            return OpenDocFile(path, openAsReadOnly, assumeSharePointFolder: false, isWordDoc: ReactivSuite.IsWordFile(path));
        }

        /// <summary>
        /// When assumeSharePointFolder is true, the wrapper checks the file out on creation and
        /// checks it in on Dispose whatever AppInfo says. When it is false, that choice is left to
        /// AppInfo.Instance.SharePointCheckInRequired.
        /// </summary>
        public WordDoc OpenDocFile(string path, bool openAsReadOnly, bool assumeSharePointFolder, bool isWordDoc = false)
        {
            var assumeCheckin = assumeSharePointFolder ? OfficeDoc.AssumeCheckInType.SharePoint : OfficeDoc.AssumeCheckInType.None;
            return new WordDoc(path, openAsReadOnly, isWordDoc: isWordDoc, assumeCheckInType: assumeCheckin);
        }

        /// <summary>
        /// Only starts Excel here; the workbook itself opens on the first read of Doc.
        /// </summary>
        public ExcelDoc OpenExcel(string path, bool openAsReadOnly = true)
        {
            return new ExcelDoc(path, openAsReadOnly);
        }

        /// <summary>
        /// Only starts PowerPoint here; the presentation opens on the first read of Doc.
        /// </summary>
        public PowerPointDoc OpenPowerPoint(string path, bool openAsReadOnly = true)
        {
            return new PowerPointDoc(path, openAsReadOnly);
        }

        /// <summary>
        /// Calls func up to five times and returns its first result that does not throw, null
        /// included. After five throws it returns default(T), which is null or false.
        /// AccessViolationException is rethrown at once. A COMException is logged and retried
        /// straight away. Any other exception, including the RetryException thrown by the open
        /// helpers after they rebuild their application, is logged and retried after 100 ms.
        /// </summary>
        protected T Retry<T>(Func<T> func, string filePath)
        {
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    return func();
                }
                catch (AccessViolationException)
                {
                    throw;
                }
                catch (COMException x)
                {
                    this.Log().Error(x);
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex);
                    Thread.Sleep(100);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Returns true as soon as action completes, and false after five failed attempts, with a
        /// 100 ms pause after each one. A COMException carrying exactly the message below counts as
        /// success rather than as a failed attempt.
        /// </summary>
        protected bool Retry(Action action, string filePath)
        {
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (COMException x)
                {
                    if (x.Message == "This document cannot be checked in.")
                    {
                        return true;
                    }

                    this.Log().Error(x);
                }
                catch (Exception ex)
                {
                    this.Log().Error(ex);
                }

                Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// The nested wrappers reach the retry helpers through this instance, which is created by
        /// the static initialiser together with the constructor's Word cleanup.
        /// </summary>
        public static IOOfficeHelper Instance { get; } = new IOOfficeHelper();

        /// <summary>
        /// Wraps one hidden Word application and the document opened from FilePath. The constructor
        /// starts Word and may check the file out, Doc opens the document lazily, and Dispose
        /// checks the file in or closes it before quitting Word.
        /// </summary>
        public class WordDoc : OfficeDoc, IDisposable, Splat.IEnableLogger
        {
            private Word._Application wordDocApp; //Not readonly as it needs recreating if there is an error.
            private Word.Documents wordDocuments; //Not readonly as it needs recreating if there is an error.
            private readonly AssumeCheckInType assumeCheckInType;

            internal WordDoc(string path, bool openAsReadOnly, bool isWordDoc, AssumeCheckInType assumeCheckInType)
                : base(path, openAsReadOnly, isWordDoc)
            {
                wordDocApp = RetrieveDocReference();
                wordDocuments = wordDocApp.Documents;
                this.assumeCheckInType = assumeCheckInType;
                // Check-out is tried only for a file that existed when the wrapper was built, and
                // only when SharePoint is assumed or AppInfo requires check-in. CheckOut returns
                // nothing, so the Action form of Retry runs it.
                if (Exists)
                {
                    if (assumeCheckInType == AssumeCheckInType.SharePoint || AppInfo.Instance.SharePointCheckInRequired)
                    {
                        IOOfficeHelper.Instance.Retry(() => wordDocuments.CheckOut(path), FilePath);
                    }
                }
            }

            private Word._Document _Doc;
            /// <summary>
            /// Opens the document on first read and caches it. A failed open leaves _Doc null, so
            /// the next read tries again. Once disposed, the getter returns the cached value, which
            /// Dispose has set to null.
            /// </summary>
            public Word._Document Doc
            {
                get
                {
                    if (IsDisposed == false && _Doc == null)
                    {
                        _Doc = OpenDoc();
                    }

                    return _Doc;
                }

                private set
                {
                    _Doc = value;
                }
            }

            private Word._Document OpenDoc()
            {
                // Word files are opened with format auto-detection and anything else as plain
                // text; the enum assignments themselves are wrapped so that an error is only
                // logged.
                object docType = null;
                if (IsWordFile)
                {
                    try
                    {
                        docType = Word.WdOpenFormat.wdOpenFormatAuto;
                    }
                    catch (Exception ex)
                    {
                        Splat.LogHost.Default.Error(ex.Message, nameof(OpenDoc));
                    }
                }
                else
                {
                    try
                    {
                        docType = Word.WdOpenFormat.wdOpenFormatText;
                    }
                    catch (Exception ex)
                    {
                        Splat.LogHost.Default.Error(ex.Message, nameof(OpenDoc));
                    }
                }

                // Converts the read-only flag into the MsoTriState form passed to Open.
                var readOnly = IsReadOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse;

                // These attributes let this local function catch AccessViolationException, which
                // the .NET Framework otherwise treats as a corrupted-state exception that catch
                // blocks never see.
                [System.Security.SecurityCritical]
                [HandleProcessCorruptedStateExceptions]
                Word._Document Retval()
                {
                    try
                    {
                        // Opens the file hidden, with no conversion prompt, no encoding dialog, no
                        // repair and no recent-files entry. Revert: true discards unsaved changes
                        // if this Word instance already has the same file open.
                        var doc = wordDocuments.Open(FilePath, ConfirmConversions: MsoTriState.msoFalse, ReadOnly: readOnly, AddToRecentFiles: MsoTriState.msoFalse,
                                                     Revert: true, Format: docType, Visible: MsoTriState.msoFalse, OpenAndRepair: MsoTriState.msoFalse,
                                                     NoEncodingDialog: MsoTriState.msoTrue);
                        // A null result is treated as an unusable Word instance. The Documents and
                        // application references are released, WINWORD is killed, and a fresh
                        // application is started. RetryException then hands control back to Retry,
                        // which logs it, waits 100 ms and calls Retval again, up to five attempts
                        // in all.
                        if (doc == null)
                        {
                            this.Log().Error($"Word document not generated for file *{Path.GetExtension(FilePath)}");
                            if (wordDocuments != null)
                            {
                                Marshal.FinalReleaseComObject(wordDocuments);
                                wordDocuments = null;
                            }

                            ComRelease.FinalReleaseComObjects(wordDocApp);
                            Fennedor.Services.WindowsServices.ServiceManager.Windows.KillProcess("WINWORD", true);
                            wordDocApp = RetrieveDocReference();
                            wordDocuments = wordDocApp.Documents;
                            throw new System.ServiceModel.Channels.RetryException();
                        }

                        // Each prompt-related option is switched off separately. If any one cannot
                        // be set, the error is logged and null is returned; Retry repeats only on
                        // exceptions, so that null ends the open.
                        var options = wordDocApp.Options;
                        try
                        {
                            try
                            {
                                options.WarnBeforeSavingPrintingSendingMarkup = false;
                            }
                            catch (Exception ex)
                            {
                                this.Log().Error(ex);
                                return null;
                            }
                            try
                            {
                                options.AlertIfNotDefault = false;
                            }
                            catch (Exception ex)
                            {
                                this.Log().Error(ex);
                                return null;
                            }
                            try
                            {
                                options.ConfirmConversions = false;
                            }
                            catch (Exception ex)
                            {
                                this.Log().Error(ex);
                                return null;
                            }
                            try
                            {
                                options.DoNotPromptForConvert = true;
                            }
                            catch (Exception ex)
                            {
                                this.Log().Error(ex);
                                return null;
                            }
                        }
                        finally
                        {
                            // The finally block releases the Options wrapper on every path,
                            // including the early null returns.
                            Marshal.ReleaseComObject(options);
                        }

                        return doc;
                    }
                    catch (InvalidComObjectException ex)
                    {
                        if (wordDocuments != null)
                        {
                            Marshal.FinalReleaseComObject(wordDocuments);
                            wordDocuments = null;
                        }

                        ComRelease.FinalReleaseComObjects(wordDocApp);
                        Marshal.ReleaseComObject(wordDocApp);
                        wordDocApp = RetrieveDocReference();
                        wordDocuments = wordDocApp.Documents;
                        this.Log().Error(ex);
                        throw new System.ServiceModel.Channels.RetryException();
                    }
                    catch (AccessViolationException x)
                    {
                        Splat.Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBox(NonTranslatedStrings.OfficeCorrupted, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                        this.Log().Error(x);
                        return null;
                    }
                    catch (Exception ex)
                    {
                        // The RetryException thrown from the null-document branch is inside the
                        // same try, so it lands in this catch; rethrowing it lets Retry see it.
                        // Any other error is logged and gives null.
                        if (ex is System.ServiceModel.Channels.RetryException)
                        {
                            throw;
                        }

                        this.Log().Error(ex);
                        return null;
                    }
                }

                // Retval returns a value, so the generic Retry runs it. The result is the
                // document, or null after a handled error or five failed attempts.
                return IOOfficeHelper.Instance.Retry(Retval, FilePath);
            }

            /// <summary>
            /// Releases in order: the document first, then the Documents collection, then the
            /// application, which is quit without saving. The null check reads Doc, which opens the
            /// document first if it had never been read. IsDisposed becomes true only when every
            /// step succeeds; otherwise the exception is logged, IsDisposed stays false, and a
            /// later Dispose starts over.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed == false)
                {
                    try
                    {
                        if (Doc != null)
                        {
                            if (assumeCheckInType == AssumeCheckInType.SharePoint || AppInfo.Instance.SharePointCheckInRequired)
                            {
                                // Exists was fixed in the constructor. A file that was absent then
                                // is checked in as created, and one that already existed is
                                // checked in as modified.
                                var checkInMessage = Exists ? NonTranslatedStrings.ModifiedByReactiv : NonTranslatedStrings.CreatedByReactiv;
                                Instance.Retry(() =>
                                {
                                    // For a .tmp file the lambda does nothing, so the check-in
                                    // probe's test file is never checked in and Retry reports
                                    // success.
                                    if (Path.GetExtension(FilePath).Equals(".tmp") == false)
                                    {
                                        object comments = checkInMessage;
                                        Doc.CheckIn(true, ref comments, true);
                                    }
                                }, FilePath);
                            }
                            else
                            {
                                // Without SharePoint check-in the document is only closed, and any
                                // changes are discarded.
                                IOOfficeHelper.Instance.Retry(() => Doc.Close(SaveChanges: Word.WdSaveOptions.wdDoNotSaveChanges, OriginalFormat: Type.Missing, RouteDocument: Type.Missing), FilePath);
                            }

                            ComRelease.FinalReleaseComObjects(Doc);
                            Marshal.ReleaseComObject(Doc);
                            Doc = null;
                        }

                        if (wordDocuments != null)
                        {
                            Marshal.FinalReleaseComObject(wordDocuments);
                            wordDocuments = null;
                        }

                        if (wordDocApp != null)
                        {
                            wordDocApp.Quit(SaveChanges: Word.WdSaveOptions.wdDoNotSaveChanges, OriginalFormat: Type.Missing, RouteDocument: Type.Missing);
                            ComRelease.FinalReleaseComObjects(wordDocApp);
                            Marshal.ReleaseComObject(wordDocApp);
                            wordDocApp = null;
                        }

                        IsDisposed = true;
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex);
                    }
                }
            }

            private bool CanCheckOut(string path)
            {
                // Reads the Documents collection afresh from the application and returns Word's
                // answer, or false after five failed attempts.
                return IOOfficeHelper.Instance.Retry(() => wordDocApp.Documents.CanCheckOut(path), FilePath);
            }

            /// <summary>
            /// Starts a new application instance from the class id, casts it to Word's Application
            /// type and hides it. Turning off alerts and forcing macros off are each tried
            /// separately. A failure is only logged, and the instance is still returned.
            /// </summary>
            private static Word._Application RetrieveDocReference()
            {
                const string CLSID = "000209FF-0000-0000-C000-000000000046";
                var wordApp = (Word.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(CLSID)));
                wordApp.Visible = false;

                try
                {
                    wordApp.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Default.Error(ex.Message, nameof(RetrieveDocReference));
                    //If we get an error setting the DisplayAlerts value then just carry on as we can't do anything about setting it
                }

                try
                {
                    wordApp.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Default.Error(ex.Message, nameof(RetrieveDocReference));
                    // If this is an error then just carry on as we can't do anything about setting it
                }

                return wordApp;
            }
        }

        /// <summary>
        /// Excel counterpart of WordDoc. The constructor only starts Excel; the Workbooks
        /// collection and the workbook are fetched on the first read of Doc. Dispose closes without
        /// saving and quits. This wrapper never checks files out or in itself.
        /// </summary>
        public class ExcelDoc : OfficeDoc, IDisposable, Splat.IEnableLogger
        {
            internal ExcelDoc(string path, bool openAsReadOnly)
                : base(path, openAsReadOnly, isWordDoc: false)
            {
                xlsApp = RetrieveDocReference(); ;
            }

            private Excel._Application xlsApp;
            private Excel.Workbooks xlsWorkbooks; //Not readonly as it needs recreating if there is an error.
            private Excel.Workbook _Doc;
            /// <summary>
            /// Opens on first read through Retry and org. A null result is not cached as a failure,
            /// so the next read tries to open the workbook again.
            /// </summary>
            public Excel.Workbook Doc
            {
                get
                {
                    if (IsDisposed == false && _Doc == null)
                    {
                        _Doc = IOOfficeHelper.Instance.Retry(() => org(), FilePath);
                    }

                    return _Doc;
                }

                private set
                {
                    _Doc = value;
                }
            }

            /// <summary>
            /// Returns false without asking Excel unless SharePoint is assumed or AppInfo requires
            /// check-in. Otherwise it reads Doc, opening the workbook if needed, and returns
            /// Excel's answer, or false after five failed attempts.
            /// </summary>
            internal bool CanCheckin(bool assumeSharePointFolder = false)
            {
                return (assumeSharePointFolder || AppInfo.Instance.SharePointCheckInRequired) && IOOfficeHelper.Instance.Retry(() => Doc.CanCheckIn(), FilePath);
            }

            /// <summary>
            /// Uses the same order as WordDoc.Dispose: workbook, then Workbooks collection, then
            /// the application. IsDisposed is set only when all of these steps succeed.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed == false)
                {
                    try
                    {
                        if (Doc != null)
                        {
                            Instance.Retry(() => Doc.Close(SaveChanges: Excel.XlSaveAction.xlDoNotSaveChanges, Filename: Type.Missing, RouteWorkbook: Type.Missing), FilePath);
                            ComRelease.FinalReleaseComObjects(Doc);
                            Marshal.ReleaseComObject(Doc);
                            Doc = null;
                        }

                        if (xlsWorkbooks != null)
                        {
                            ComRelease.FinalReleaseComObjects(xlsWorkbooks);
                            Marshal.ReleaseComObject(xlsWorkbooks);
                            xlsWorkbooks = null;
                        }

                        if (xlsApp != null)
                        {
                            xlsApp.Quit();
                            ComRelease.FinalReleaseComObjects(xlsApp);
                            Marshal.ReleaseComObject(xlsApp);
                            xlsApp = null;
                        }

                        IsDisposed = true;
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex);
                    }
                }
            }

            private bool CanCheckOut(string path)
            {
                return IOOfficeHelper.Instance.Retry(() => xlsApp.Workbooks.CanCheckOut(path), FilePath);
            }

            /// <summary>
            /// Starts a new instance from the class id and switches alerts off. Any error while
            /// setting that is ignored.
            /// </summary>
            private Excel._Application RetrieveDocReference()
            {
                const string CLSID = "00024500-0000-0000-C000-000000000046";
                var xlsApp = (Excel.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(CLSID)));
                try
                {
                    xlsApp.DisplayAlerts = false;
                }
                catch
                {
                    //Ignore error setting it
                }

                return xlsApp;
            }

            /// <summary>
            /// Opens FilePath in the current Workbooks collection, fetching the collection first if
            /// it was dropped. On a null workbook it kills EXCEL, starts a new application, drops
            /// the collection and throws RetryException. Only AccessViolationException and
            /// InvalidComObjectException are caught here, so that exception reaches Retry, which
            /// logs it and tries again after 100 ms.
            /// </summary>
            [System.Security.SecurityCritical]
            [HandleProcessCorruptedStateExceptions]
            private Excel.Workbook org()
            {
                try
                {
                    if (xlsWorkbooks == null)
                    {
                        xlsWorkbooks = xlsApp.Workbooks;
                    }

                    var doc = xlsWorkbooks.Open(FilePath);
                    if (doc == null)
                    {
                        Fennedor.Services.WindowsServices.ServiceManager.Windows.KillProcess("EXCEL", true);
                        xlsApp = RetrieveDocReference();
                        if (xlsWorkbooks != null)
                        {
                            Marshal.FinalReleaseComObject(xlsWorkbooks);
                            xlsWorkbooks = null;
                        }

                        throw new System.ServiceModel.Channels.RetryException();
                    }

                    return doc;
                }
                catch (AccessViolationException x)
                {
                    // The user sees the corrupted-Office message, and Retry takes the null as the
                    // final result.
                    Splat.Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBox(NonTranslatedStrings.OfficeCorrupted, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                    this.Log().Error(x);
                    return null;
                }
                catch (InvalidComObjectException ex)
                {
                    // The collection and the application are released and a new application is
                    // started. On Retry's next call, org refetches Workbooks because the field is
                    // null.
                    if (xlsWorkbooks != null)
                    {
                        Marshal.FinalReleaseComObject(xlsWorkbooks);
                        xlsWorkbooks = null;
                    }

                    ComRelease.FinalReleaseComObjects(xlsApp);
                    Marshal.ReleaseComObject(xlsApp);
                    xlsApp = RetrieveDocReference();
                    this.Log().Error(ex);
                    throw new System.ServiceModel.Channels.RetryException();
                }
            }
        }

        /// <summary>
        /// PowerPoint counterpart of ExcelDoc. Its Dispose works on _Doc directly, so disposing a
        /// wrapper whose Doc was never read does not open the presentation.
        /// </summary>
        public class PowerPointDoc : OfficeDoc, IDisposable, Splat.IEnableLogger
        {
            internal PowerPointDoc(string path, bool openAsReadOnly)
                : base(path, openAsReadOnly, isWordDoc: false)
            {
                pptApp = RetrieveDocReference(); ;
            }

            private Microsoft.Office.Interop.PowerPoint._Application pptApp;
            private Microsoft.Office.Interop.PowerPoint.Presentations pptPresentations; //Not readonly as it needs recreating if there is an error.
            private Microsoft.Office.Interop.PowerPoint.Presentation _Doc;
            public Microsoft.Office.Interop.PowerPoint.Presentation Doc
            {
                get
                {
                    if (IsDisposed == false && _Doc == null)
                    {
                        _Doc = IOOfficeHelper.Instance.Retry(() => ork(), FilePath);
                    }

                    return _Doc;
                }

                private set
                {
                    _Doc = value;
                }
            }

            internal bool CanCheckin(bool assumeSharePointFolder = false)
            {
                // Same rule as ExcelDoc.CanCheckin: PowerPoint is asked only when SharePoint is
                // assumed or AppInfo requires check-in.
                return (assumeSharePointFolder || AppInfo.Instance.SharePointCheckInRequired) && IOOfficeHelper.Instance.Retry(() => Doc.CanCheckIn(), FilePath);
            }

            public void Dispose()
            {
                if (IsDisposed == false)
                {
                    try
                    {
                        if (_Doc != null)
                        {
                            Instance.Retry(() => _Doc.Close(), FilePath);
                            ComRelease.FinalReleaseComObjects(_Doc);
                            Marshal.ReleaseComObject(_Doc);
                            _Doc = null;
                        }

                        if (pptPresentations != null)
                        {
                            Marshal.FinalReleaseComObject(pptPresentations);
                            pptPresentations = null;
                        }

                        if (pptApp != null)
                        {
                            pptApp.Quit();
                            ComRelease.FinalReleaseComObjects(pptApp);
                            Marshal.ReleaseComObject(pptApp);
                            pptApp = null;
                        }

                        IsDisposed = true;
                    }
                    catch (Exception ex)
                    {
                        this.Log().Error(ex);
                    }
                }
            }

            private bool CanCheckOut(string path)
            {
                return IOOfficeHelper.Instance.Retry(() => pptApp.Presentations.CanCheckOut(path), FilePath);
            }

            /// <summary>
            /// Starts a new instance from the class id and tries to skip file validation. A failure
            /// is logged and ignored.
            /// </summary>
            private Microsoft.Office.Interop.PowerPoint._Application RetrieveDocReference()
            {
                const string CLSID = "91493441-5A91-11CF-8700-00AA0060263B";
                var powerPointApp = (Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(CLSID)));

                try
                {
                    powerPointApp.FileValidation = MsoFileValidationMode.msoFileValidationSkip;
                }
                catch (Exception ex)
                {
                    Splat.LogHost.Default.Error(ex.Message, nameof(RetrieveDocReference));
                    //If we get an error then just carry on as we can't do anything about it
                }

                return powerPointApp;
            }

            /// <summary>
            /// Opens FilePath without a window, honouring IsReadOnly, and fetches Presentations
            /// first if it was dropped. Null results and disconnected COM objects are handled as in
            /// ExcelDoc's org, except that POWERPOINT processes are killed for a null result.
            /// </summary>
            [System.Security.SecurityCritical]
            [HandleProcessCorruptedStateExceptions]
            private Microsoft.Office.Interop.PowerPoint.Presentation ork()
            {
                try
                {
                    if (pptPresentations == null)
                    {
                        pptPresentations = pptApp.Presentations;
                    }

                    var doc = pptPresentations.Open(FilePath, ReadOnly: IsReadOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, Untitled: MsoTriState.msoFalse, WithWindow: MsoTriState.msoFalse);
                    if (doc == null)
                    {
                        Fennedor.Services.WindowsServices.ServiceManager.Windows.KillProcess("POWERPOINT", true);
                        pptApp = RetrieveDocReference();
                        if (pptPresentations != null)
                        {
                            Marshal.FinalReleaseComObject(pptPresentations);
                            pptPresentations = null;
                        }

                        throw new System.ServiceModel.Channels.RetryException();
                    }

                    //Fix the issue of PowerPoint files having black boxes around them if they are embedded in the Web Viewer/CEF
                    try
                    {
                        // Each web option is set in its own try, so one failure does not stop the
                        // other. The outer try covers reading DefaultWebOptions itself. No
                        // web-option error keeps the opened presentation from being returned.
                        var webopt = pptApp.DefaultWebOptions;

                        try
                        {
                            webopt.AllowPNG = MsoTriState.msoCTrue;
                        }
                        catch (Exception ex)
                        {
                            Splat.LogHost.Default.Error(ex.Message, nameof(Doc));
                            //If we get an error then just carry we can't sort it out so just carry on
                        }

                        try
                        {
                            webopt.ResizeGraphics = MsoTriState.msoFalse;
                        }
                        catch (Exception ex)
                        {
                            Splat.LogHost.Default.Error(ex.Message, nameof(Doc));
                            //If we get an error then just carry we can't sort it out so just carry on
                        }

                        Marshal.ReleaseComObject(webopt);
                    }
                    catch (Exception ex)
                    {
                        Splat.LogHost.Default.Error(ex.Message, nameof(Doc));
                        //If we get an error then just carry on as we can't do anything about it
                    }

                    return doc;
                }
                catch (InvalidComObjectException ex)
                {
                    if (pptPresentations != null)
                    {
                        Marshal.FinalReleaseComObject(pptPresentations);
                        pptPresentations = null;
                    }

                    ComRelease.FinalReleaseComObjects(pptApp);
                    Marshal.ReleaseComObject(pptApp);
                    pptApp = RetrieveDocReference();
                    this.Log().Error(ex);
                    throw new System.ServiceModel.Channels.RetryException();
                }
                catch (AccessViolationException x)
                {
                    Splat.Locator.Current.GetService<IStandardMessageBoxService>().ShowMessageBox(NonTranslatedStrings.OfficeCorrupted, StandardMessageBoxButton.OK, StandardMessageBoxImage.Error, true);
                    this.Log().Error(x);
                    return null;
                }
            }
        }

        /// <summary>
        /// Base for the three wrappers. It holds the path, whether the file existed when the
        /// wrapper was built, the read-only and Word-format flags, and the IsDisposed flag checked
        /// by the lazy Doc getters and the Dispose methods.
        /// </summary>
        public abstract class OfficeDoc
        {
            protected bool IsDisposed;
            /// <summary>
            /// SharePoint makes WordDoc check out on creation and check in on Dispose regardless of
            /// AppInfo. None and TestFile both leave that choice to
            /// AppInfo.Instance.SharePointCheckInRequired.
            /// </summary>
            internal enum AssumeCheckInType
            {
                None,
                TestFile,
                SharePoint
            }

            protected OfficeDoc(string path, bool openAsReadOnly, bool isWordDoc)
            {
                FilePath = path;
                // Read once here, so later changes on disk do not update it. WordDoc uses it to
                // decide on check-out and to pick the check-in comment.
                Exists = IO.File.Exists(path);
                IsReadOnly = openAsReadOnly;
                IsWordFile = isWordDoc;
            }

            public bool Exists { get; protected set; }
            public string FilePath { get; }
            public bool IsWordFile { get; } //Added so that Google files which are docx doesn't pass. Should be a better way of doing this but this works.
            public bool IsReadOnly { get; }

            public override string ToString()
            {
                return $"IsReadOnly={IsReadOnly}, Path={FilePath}";
            }

            /// <summary>
            /// Two wrappers are equal when their paths match exactly, case included. Comparing with
            /// anything that is not an OfficeDoc, null included, throws NotSupportedException.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is OfficeDoc file)
                {
                    return file.FilePath == FilePath;
                }
                else
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Hashes the path, so wrappers that are equal hash alike. FilePath must not be null
            /// when this is called.
            /// </summary>
            public override int GetHashCode()
            {
                return FilePath.GetHashCode();
            }
        }
    }
}
