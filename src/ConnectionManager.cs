/*
 * Keeps a static table of CAD application COM objects under keys the caller chooses. RotConnect
 * fills the table from the Windows Running Object Table, and the other public methods look a key
 * up in it. Each public method reads fields from a dynamic input and returns an already completed
 * Task holding a string-keyed dictionary, so most failures come back as data rather than
 * exceptions. RotSendWithResult runs LISP in the active document and reads the value back from a
 * file in a folder under the user profile. It loads code from files when that folder can be placed
 * in TRUSTEDPATHS, and otherwise sends the code as chunked string literals. The remaining methods
 * report busy and document state, post Escape, show the window, and create, open or save drawings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace CadRotHelper
{
    /// <summary>
    /// Every member works on the static table, so all instances share the same connections.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Values are the objects taken from the ROT, stored as object and called through dynamic.
        /// Only RotConnect adds entries, and only RotConnect and RotDisconnect remove them.
        /// </summary>
        private static readonly Dictionary<string, object> _connections = new Dictionary<string, object>();

        // Win32 APIs
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(uint reserved, out IRunningObjectTable prot);
        /// <summary>
        /// Supplies the bind context that GetDisplayName needs for each moniker during the scan.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);
        /// <summary>
        /// Turns the CAD main window handle into the process id that RotConnect returns.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        /// <summary>
        /// Used by RotSendEsc, only when the caller has not turned off bringing the window to the
        /// front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Queues a message and returns without waiting, so RotSendEsc does not block on the CAD
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Detect CAD platform name (AutoCAD, ZWCAD, GStarCAD, BricsCAD)
        /// </summary>
        private static string DetectPlatform(dynamic cad)
        {
            try {
                // The Name property is read through dynamic. A failed COM call or a value that is
                // not a string lands in the empty catch and gives the default below.
                string name = (string)cad.Name;
                if (name != null) {
                    // The checks run in this order and the first substring match wins,
                    // case-insensitively, so "zwcad 2024" gives "ZWCAD".
                    if (name.IndexOf("AutoCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "AutoCAD";
                    if (name.IndexOf("ZWCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "ZWCAD";
                    if (name.IndexOf("GStarCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "GStarCAD";
                    if (name.IndexOf("BricsCAD", StringComparison.OrdinalIgnoreCase) >= 0) return "BricsCAD";
                }
            } catch {}
            // Both an unreadable name and an unrecognised one give "AutoCAD", which sends
            // RotIsBusy to GetAcadState.
            return "AutoCAD";
        }

        /// <summary>
        /// ROT Connect: Scan Running Object Table for CAD moniker
        /// </summary>
        public Task<object> RotConnect(dynamic input)
        {
            // The key names the slot in the table, and the moniker must equal an entry's display
            // name exactly.
            string key = (string)input.key;
            string moniker = (string)input.moniker;

            // Remove existing connection if any
            if (_connections.ContainsKey(key))
                _connections.Remove(key);

            // Scan ROT
            IRunningObjectTable rot;
            // The earlier entry is already gone, so a scan that finds nothing leaves this key
            // unconnected rather than tied to an old object.
            GetRunningObjectTable(0, out rot);
            IEnumMoniker monikerEnum;
            rot.EnumRunning(out monikerEnum);
            IMoniker[] monikers = new IMoniker[1];
            // Four bytes receive the fetched count from Next. The buffer is freed on both return
            // paths below.
            IntPtr fetches = Marshal.AllocHGlobal(4);

            // Next returns 0 only when it fetched the one moniker asked for, so the loop stops at
            // the end of the table.
            while (monikerEnum.Next(1, monikers, fetches) == 0)
            {
                IBindCtx ctx;
                // A fresh bind context is made for each entry before its display name is asked
                // for.
                CreateBindCtx(0, out ctx);
                string name;
                // An entry that cannot give its name, such as one of an ended process, is skipped.
                try { monikers[0].GetDisplayName(ctx, null, out name); } catch { continue; }

                // The comparison is ordinal and case-sensitive, so the moniker must match the
                // display name character for character.
                if (name == moniker)
                {
                    object comObj = null;
                    // If GetObject fails, comObj stays null and the scan moves on to later entries
                    // with the same name.
                    try { rot.GetObject(monikers[0], out comObj); } catch {}
                    if (comObj != null)
                    {
                        dynamic cad = comObj;
                        // The object is stored before the optional details are read, so the
                        // connection stays even if those reads fail.
                        _connections[key] = cad;

                        string detectedPlatform = DetectPlatform(cad);
                        string version = "";
                        // Version is optional: if it can't be read, the result carries an empty
                        // string.
                        try { version = cad.Version.ToString(); } catch {}

                        int hwndInt = 0;
                        // HWND is cast to int. If it can't be read it stays 0, and then pid stays
                        // 0 too.
                        try { hwndInt = (int)cad.HWND; } catch {}

                        uint pid = 0;
                        if (hwndInt != 0)
                        {
                            // The returned thread id is ignored; only the process id goes into the
                            // result.
                            GetWindowThreadProcessId((IntPtr)hwndInt, out pid);
                        }

                        Marshal.FreeHGlobal(fetches);

                        // pid is returned as int, so the caller sees 0 when no window handle was
                        // available.
                        return Task.FromResult<object>(new Dictionary<string, object>
                        {
                            { "success", true },
                            { "platform", detectedPlatform },
                            { "version", version },
                            { "pid", (int)pid }
                        });
                    }
                }
            }

            Marshal.FreeHGlobal(fetches);
            // Reached after every entry was checked without a usable match, including a match
            // whose GetObject failed.
            return Task.FromResult<object>(new Dictionary<string, object>
            {
                { "success", false },
                { "error", "ROT moniker not found: " + moniker }
            });
        }

        /// <summary>
        /// ROT Disconnect: Remove saved connection
        /// </summary>
        public Task<object> RotDisconnect(dynamic input)
        {
            // Remove on a missing key just returns false, so success is reported whether or not a
            // connection existed.
            string key = (string)input.key;
            _connections.Remove(key);
            return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
        }

        /// <summary>
        /// ROT Send Command: Fire-and-forget
        /// </summary>
        public Task<object> RotSendCommand(dynamic input)
        {
            string key = (string)input.key;
            string code = (string)input.code;

            // The trailing newline ends the input on the CAD command line, as pressing Enter
            // would.
            code = code + "\n";

            object cadApp;
            // An unknown key is reported as not connected without touching any COM object.
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            // Any COM failure below, such as a closed CAD process, comes back as an error entry
            // holding the exception message.
            try
            {
                dynamic cad = cadApp;
                dynamic doc = cad.ActiveDocument;
                if (doc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "No active document" }
                    });
                }
                // Nothing waits for the command to finish or collects its value; success only
                // means SendCommand returned.
                doc.SendCommand(code);
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// ROT Send With Result: File-based IPC
        /// </summary>
        public Task<object> RotSendWithResult(dynamic input)
        {
            string key = (string)input.key;
            string code = (string)input.code;
            // An empty encoding means the result file's encoding is detected when it is read.
            string encoding = (input.encoding ?? "").ToString();

            string resultFilePath = null;
            string cmdFilePath = null;
            string userFilePath = null;

            try
            {
                object cadApp;
                if (!_connections.TryGetValue(key, out cadApp))
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "Not connected" }
                    });
                }

                dynamic cad = cadApp;
                // The folder is <profile>\@lisp\tmp. CreateDirectory does nothing if it already
                // exists.
                string tempDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "@lisp", "tmp");
                Directory.CreateDirectory(tempDir);

                // The result file has its own GUID, and the two .lsp files share a second one, so
                // calls running at the same time use distinct names.
                resultFilePath = Path.Combine(tempDir, "atlisp_result_" + Guid.NewGuid().ToString("N") + ".txt");

                string uniqueId = Guid.NewGuid().ToString("N");
                userFilePath = Path.Combine(tempDir, "atlisp_user_" + uniqueId + ".lsp");
                cmdFilePath = Path.Combine(tempDir, "atlisp_code_" + uniqueId + ".lsp");

                // The document is checked before any file is written, so a missing document leaves
                // nothing to clean up.
                dynamic doc = cad.ActiveDocument;
                if (doc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "No active document" }
                    });
                }

                // A true result means the folder is in TRUSTEDPATHS, so both files can be loaded
                // from there.
                if (EnsureTrustedPaths(doc, tempDir))
                {
                    // The caller's code is written in the current culture's ANSI code page.
                    File.WriteAllText(userFilePath, code, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));

                    // This wrapper catches any load error and opens the result file only after
                    // the load, so the poll below cannot find it before the value is known. It
                    // writes either the value or "ERROR:" plus the message. Backslashes are
                    // doubled because a LISP string treats "\" as an escape.
                    string cmdLisp = "(progn"
                        + "(setq r(vl-catch-all-apply '(lambda ()"
                        + "(load \"" + userFilePath.Replace("\\", "\\\\") + "\"))))"
                        + "(setq f(open \"" + resultFilePath.Replace("\\", "\\\\") + "\" \"w\"))"
                        + "(if (vl-catch-all-error-p r)"
                        + "(princ(strcat \"ERROR:\"(vl-catch-all-error-message r)) f)"
                        + "(princ r f))"
                        + "(close f)"
                        + "(princ))";

                    // The wrapper file is written after the user file, so the user file already
                    // exists when the wrapper loads it.
                    File.WriteAllText(cmdFilePath, cmdLisp, Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage));
                    // Only this short load form passes through the command line; the code itself
                    // travels by file.
                    doc.SendCommand("(load \"" + cmdFilePath.Replace("\\", "\\\\") + "\")\n");
                }
                else
                {
                    // When file loading isn't possible, the code is sent as string literals that
                    // are built up in a LISP global and then evaluated.
                    List<string> chunks = BuildChunkCommands(code, resultFilePath);
                    foreach (string chunk in chunks)
                    {
                        doc.SendCommand(chunk + "\n");
                        // A 10 ms pause follows each chunk before the next SendCommand.
                        Thread.Sleep(10);
                    }
                }

                // The file is polled up to 10 times at 200 ms, about 2 seconds in all. If it never
                // appears, resultText stays empty and the call reports success with an empty
                // result.
                int maxWait = 10;
                while (maxWait > 0 && !File.Exists(resultFilePath))
                {
                    Thread.Sleep(200);
                    maxWait--;
                }

                string resultText = "";
                if (File.Exists(resultFilePath))
                {
                    // CAD may still hold the file open. Each IOException waits 200 ms, for at most
                    // 5 tries, while other exceptions go to the outer catch.
                    int readRetries = 5;
                    while (readRetries > 0)
                    {
                        try
                        {
                            byte[] rawBytes = File.ReadAllBytes(resultFilePath);
                            Encoding enc;
                            int bomSkip = 0;
                            // An explicit encoding name wins. Next comes a UTF-8 byte order mark,
                            // whose three bytes are skipped, then the ANSI code page, then GBK,
                            // and finally UTF-8.
                            if (!string.IsNullOrEmpty(encoding))
                                enc = Encoding.GetEncoding(encoding);
                            else if (rawBytes.Length >= 3 && rawBytes[0] == 0xEF && rawBytes[1] == 0xBB && rawBytes[2] == 0xBF)
                            {
                                enc = Encoding.UTF8;
                                bomSkip = 3;
                            }
                            else
                            {
                                try { enc = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
                                catch
                                {
                                    try { enc = Encoding.GetEncoding("gbk"); }
                                    catch { enc = Encoding.UTF8; }
                                }
                            }
                            // Trim strips surrounding whitespace, including any line ending the
                            // LISP side wrote.
                            resultText = enc.GetString(rawBytes, bomSkip, rawBytes.Length - bomSkip).Trim();
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(200);
                            readRetries--;
                        }
                    }
                }

                // Both paths write this prefix for a caught LISP error. Substring(6) drops the six
                // prefix characters, so "ERROR: bad argument" gives "bad argument".
                if (resultText.StartsWith("ERROR:"))
                {
                    CleanupFiles(resultFilePath, cmdFilePath, userFilePath);
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", resultText.Substring(6).Trim() }
                    });
                }

                // All three files are deleted on success too. Paths that were never created are
                // just skipped.
                CleanupFiles(resultFilePath, cmdFilePath, userFilePath);

                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", true },
                    { "result", resultText }
                });
            }
            catch (Exception ex)
            {
                // Paths still null because the failure came before they were set are skipped by
                // CleanupFiles.
                CleanupFiles(resultFilePath, cmdFilePath, userFilePath);
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// Cleanup temporary files.
        /// </summary>
        private static void CleanupFiles(params string[] files)
        {
            foreach (string f in files)
            {
                // Null entries stand for files this call never named.
                if (f == null) continue;
                // A failed delete is ignored so that cleanup never replaces the result the caller
                // gets.
                try { if (File.Exists(f)) File.Delete(f); } catch {}
            }
        }

        /// <summary>
        /// Zero-popup: check if temp dir is already in TRUSTEDPATHS.
        /// Returns false if cannot check or cannot modify (first / fallback).
        /// </summary>
        private static bool EnsureTrustedPaths(dynamic doc, string tempDir)
        {
            string current;
            try
            {
                // A null or non-string value counts as an empty list. A failed read means the list
                // can't be checked, so the method returns false.
                current = doc.GetVariable("TRUSTEDPATHS") as string ?? "";
            }
            catch
            {
                return false;
            }

            // Entries are split on ';', trimmed and compared case-insensitively. For example,
            // "C:\a; C:\B" matches "c:\b".
            foreach (string p in current.Split(';'))
                if (string.Equals(p.Trim(), tempDir, StringComparison.OrdinalIgnoreCase))
                    return true;

            // Trailing separators are trimmed before appending, so "C:\a;" becomes "C:\a;" +
            // tempDir with a single separator. An empty value becomes just tempDir.
            string newVal = string.IsNullOrEmpty(current) ? tempDir : current.TrimEnd(';') + ";" + tempDir;
            try
            {
                // If the variable can't be set, the caller falls back to chunked sending.
                doc.SetVariable("TRUSTEDPATHS", newVal);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Build chunk-based command list for the trusted paths fallback.
        /// </summary>
        private static List<string> BuildChunkCommands(string code, string tempFile)
        {
            List<string> commands = new List<string>();
            List<string> tokens = new List<string>();

            // Both CRLF and lone CR become LF, so every line break is handled the same way below.
            string normalized = code.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = normalized.Split('\n');

            for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
            {
                // Each break between lines becomes a (chr 10) token, so the text regains its
                // newlines without a literal newline in a command.
                if (lineIdx > 0) tokens.Add("(chr 10)");

                string line = lines[lineIdx];
                int offset = 0;
                // An empty line adds no string token, only the (chr 10) before it.
                while (offset < line.Length)
                {
                    // Each token starts from at most 180 characters of the line.
                    int len = Math.Min(180, line.Length - offset);
                    string token = "\"" + EscapeLispString(line.Substring(offset, len)) + "\"";
                    // Escaping and the quotes can push a token past 180, so the slice shrinks one
                    // character at a time. For 180 plain characters, the token is 182, then 181,
                    // then 180 at a length of 178.
                    while (len > 1 && token.Length > 180)
                    {
                        len--;
                        token = "\"" + EscapeLispString(line.Substring(offset, len)) + "\"";
                    }
                    // offset moves by the final slice length, so the next token starts where this
                    // one ended.
                    tokens.Add(token);
                    offset += len;
                }
            }

            // Tokens are joined with spaces while the joined text stays within 180 characters.
            // Each overflow starts a new chunk.
            string current = "";
            bool first = true;
            foreach (string token in tokens)
            {
                string candidate = current.Length == 0 ? token : current + " " + token;
                // The first token of a chunk is always taken, so an empty current never produces
                // an empty chunk.
                if (current.Length > 0 && candidate.Length > 180)
                {
                    // Only the first chunk assigns the global; later chunks append to it.
                    commands.Add(MakeChunkCommand(current, first));
                    first = false;
                    current = token;
                }
                else
                {
                    current = candidate;
                }
            }

            if (current.Length > 0)
                commands.Add(MakeChunkCommand(current, first));

            // Empty code gives no tokens at all, so the global is set to "" to keep the steps
            // below working.
            if (commands.Count == 0)
                commands.Add("(progn (setq *atlisp_chunk* \"\") (princ))");

            // The collected text is wrapped in (progn ...) so that read parses every form as one
            // expression. Errors are caught, not raised.
            commands.Add("(setq *atlisp_ar* (vl-catch-all-apply '(lambda () (eval (read (strcat \"(progn \" *atlisp_chunk* \")\"))))))");
            // A caught error becomes an "ERROR:" string, the same shape the file-load path writes.
            commands.Add("(setq *atlisp_ar* (if (vl-catch-all-error-p *atlisp_ar*) (strcat \"ERROR:\" (vl-catch-all-error-message *atlisp_ar*)) *atlisp_ar*))");
            // The file is opened only after evaluation has finished, so the poll in
            // RotSendWithResult cannot see it too early.
            commands.Add("(progn (setq *atlisp_af* (open \"" + tempFile.Replace("\\", "\\\\") + "\" \"w\")) (princ *atlisp_ar* *atlisp_af*) (close *atlisp_af*) (princ))");
            // The global is cleared so the next call doesn't start from the old text.
            commands.Add("(progn (setq *atlisp_chunk* nil) (princ))");

            return commands;
        }

        /// <summary>
        /// expr is one or more space-separated string literals or (chr 10) forms that strcat joins.
        /// </summary>
        private static string MakeChunkCommand(string expr, bool firstCmd)
        {
            return firstCmd
                ? "(progn (setq *atlisp_chunk* (strcat " + expr + ")) (princ))"
                : "(progn (setq *atlisp_chunk* (strcat *atlisp_chunk* " + expr + ")) (princ))";
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again: a"b becomes a\"b.
        /// </summary>
        private static string EscapeLispString(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// ROT Is Busy: Check if CAD is busy (ZWCAD GetZcadState / AutoCAD GetAcadState).
        /// </summary>
        public Task<object> RotIsBusy(dynamic input)
        {
            string key = (string)input.key;

            object cadApp;
            // An unknown key is reported as not busy rather than as an error.
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "isBusy", false }
                });
            }

            try
            {
                dynamic cad = cadApp;
                string platform = DetectPlatform(cad);

                // ZWCAD uses GetZcadState, and every other detected platform uses GetAcadState.
                // Busy is the negation of IsQuiescent.
                if (platform == "ZWCAD")
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "isBusy", !cad.GetZcadState().IsQuiescent }
                    });
                }
                else
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "isBusy", !cad.GetAcadState().IsQuiescent }
                    });
                }
            }
            catch
            {
                // Any failure of the state call is also reported as not busy.
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "isBusy", false }
                });
            }
        }

        /// <summary>
        /// ROT Has Doc: Check if document is open.
        /// </summary>
        public Task<object> RotHasDoc(dynamic input)
        {
            string key = (string)input.key;

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", false },
                    { "docCount", 0 }
                });
            }

            try
            {
                dynamic cad = cadApp;
                // A failure here, such as a closed CAD process, reports no documents.
                int count = cad.Documents.Count;
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", count > 0 },
                    { "docCount", count }
                });
            }
            catch
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", false },
                    { "docCount", 0 }
                });
            }
        }

        /// <summary>
        /// ROT Get Active Doc Info: Get active document name and path.
        /// </summary>
        public Task<object> RotGetActiveDocInfo(dynamic input)
        {
            string key = (string)input.key;

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", false },
                    { "docCount", 0 },
                    { "docName", "" },
                    { "docPath", "" }
                });
            }

            try
            {
                dynamic cad = cadApp;
                // If Count can't be read, every field falls back to its empty value.
                int count = cad.Documents.Count;
                string docName = "";
                string docPath = "";
                // Name and path are read separately, so one failing still leaves the other.
                try { docName = (string)cad.ActiveDocument.Name; } catch {}
                try { docPath = (string)cad.ActiveDocument.FullName; } catch {}

                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", count > 0 },
                    { "docCount", count },
                    { "docName", docName },
                    { "docPath", docPath }
                });
            }
            catch
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "hasDoc", false },
                    { "docCount", 0 },
                    { "docName", "" },
                    { "docPath", "" }
                });
            }
        }

        /// <summary>
        /// ROT Bring to Front
        /// </summary>
        public Task<object> RotBringToFront(dynamic input)
        {
            string key = (string)input.key;

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            try
            {
                dynamic cad = cadApp;
                // Only Visible is set here; the window is not moved to the foreground.
                cad.Visible = true;
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// ROT Send ESC
        /// </summary>
        public Task<object> RotSendEsc(dynamic input)
        {
            string key = (string)input.key;

            // Bring CAD to front if requested
            bool bringToFront = true;
            // Bringing to front stays on unless front's text is exactly "False". A boolean false
            // gives "False" and turns it off, but the string "false" leaves it on.
            try { bringToFront = input.front == null || input.front.ToString() != "False"; } catch {}

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            try
            {
                dynamic cad = cadApp;

                // A handle of zero is reported as an error before any message is posted.
                IntPtr hWnd = (IntPtr)cad.HWND;
                if (hWnd == IntPtr.Zero)
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "No window handle" }
                    });
                }

                if (bringToFront)
                {
                    // SetForegroundWindow's result is ignored, so posting Escape goes ahead even
                    // if the window didn't come forward.
                    try { SetForegroundWindow(hWnd); } catch { }
                }

                // Posting WM_KEYDOWN and then WM_KEYUP with VK_ESCAPE mimics a full press of the
                // Escape key.
                const uint WM_KEYDOWN = 0x0100;
                const uint WM_KEYUP = 0x0101;
                IntPtr VK_ESCAPE = (IntPtr)0x1B;

                PostMessage(hWnd, WM_KEYDOWN, VK_ESCAPE, IntPtr.Zero);
                PostMessage(hWnd, WM_KEYUP, VK_ESCAPE, IntPtr.Zero);

                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// ROT New Doc
        /// </summary>
        public Task<object> RotNewDoc(dynamic input)
        {
            string key = (string)input.key;

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            try
            {
                dynamic cad = cadApp;
                // Adds a document through the collection's Add with no arguments.
                cad.Documents.Add();
                return Task.FromResult<object>(new Dictionary<string, object> { { "success", true } });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// ROT Open Doc
        /// </summary>
        public Task<object> RotOpenDoc(dynamic input)
        {
            string key = (string)input.key;
            // A missing filePath becomes "" and is rejected below, once the key is known to be
            // connected.
            string filePath = (input.filePath ?? "").ToString();

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            if (string.IsNullOrEmpty(filePath))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "filePath is required" }
                });
            }

            try
            {
                // The file's existence is checked locally before the COM call, so a bad path gets
                // its own error message.
                if (!File.Exists(filePath))
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "File not found: " + filePath }
                    });
                }

                dynamic cad = cadApp;
                dynamic newDoc = cad.Documents.Open(filePath);
                string docName = "";
                // FullName is taken from the newly opened document. If it can't be read, the name
                // is empty.
                try { docName = (string)newDoc.FullName; } catch {}

                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", true },
                    { "name", docName }
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }

        /// <summary>
        /// ROT Save Doc
        /// </summary>
        public Task<object> RotSaveDoc(dynamic input)
        {
            string key = (string)input.key;
            string filePath = (input.filePath ?? "").ToString();

            object cadApp;
            if (!_connections.TryGetValue(key, out cadApp))
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", "Not connected" }
                });
            }

            try
            {
                dynamic cad = cadApp;
                dynamic doc = cad.ActiveDocument;
                if (doc == null)
                {
                    return Task.FromResult<object>(new Dictionary<string, object>
                    {
                        { "success", false },
                        { "error", "No active document" }
                    });
                }

                // An empty path saves in place; any other path goes to SaveAs.
                if (string.IsNullOrEmpty(filePath))
                    doc.Save();
                else
                    doc.SaveAs(filePath);

                string docName = "";
                // The name is read after saving, so after SaveAs it reflects the new location.
                try { docName = (string)doc.FullName; } catch {}

                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", true },
                    { "name", docName }
                });
            }
            catch (Exception ex)
            {
                return Task.FromResult<object>(new Dictionary<string, object>
                {
                    { "success", false },
                    { "error", ex.Message }
                });
            }
        }
    }
}
