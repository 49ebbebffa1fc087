// Stand-in for a running CAD program's automation objects (application, documents, drawing),
// which CadRotHelper reads through dynamic, and the edge-callable Start that registers one in the
// stand-in running object table. It draws nothing: it keeps the state the library reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CadStub
{
    public class CadHost
    {
        /// <summary>
        /// Input { moniker, name, version, documents, trustedPaths }: starts a CAD with that name
        /// and version and registers it under the moniker.
        /// </summary>
        public Task<object> Start(dynamic input)
        {
            IDictionary<string, object> args = (IDictionary<string, object>)input;
            string moniker = (string)args["moniker"];
            string name = (string)args["name"];
            string version = (string)args["version"];
            object documents;
            object trustedPaths;
            int documentCount = args.TryGetValue("documents", out documents) ? (int)documents : 1;
            bool hasTrustedPaths = !args.TryGetValue("trustedPaths", out trustedPaths) || !false.Equals(trustedPaths);

            CadApplication cad = name.IndexOf("ZWCAD", StringComparison.OrdinalIgnoreCase) >= 0
                ? (CadApplication)new ZcadApplication(name, version, hasTrustedPaths)
                : new AcadApplication(name, version, hasTrustedPaths);
            for (int i = 0; i < documentCount; i++)
                cad.Documents.Add();
            RunningObjectTable.Shared.Register(0, cad, new NameMoniker(moniker));

            return Task.FromResult<object>(new Dictionary<string, object>
            {
                { "moniker", moniker },
                { "name", cad.Name },
                { "version", cad.Version },
                { "documents", cad.Documents.Count },
                { "hwnd", cad.HWND }
            });
        }
    }

    public class CadState
    {
        public bool IsQuiescent { get; private set; }

        public CadState(bool isQuiescent)
        {
            IsQuiescent = isQuiescent;
        }
    }

    public abstract class CadApplication
    {
        private const uint WM_KEYDOWN = 0x0100;
        private const int VK_ESCAPE = 0x1B;

        public delegate void WindowProc(uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int CreateStandInWindow(WindowProc proc);

        // Kept in a field so the delegate the native window table calls is never collected.
        private readonly WindowProc _windowProc;

        public string Name { get; private set; }
        public string Version { get; private set; }
        public int HWND { get; private set; }
        public bool Visible { get; set; }
        public CadDocuments Documents { get; private set; }
        public CadDocument ActiveDocument { get; internal set; }

        internal bool HasTrustedPaths { get; private set; }

        // True while a command runs; only ESC ends one.
        internal bool CommandActive { get; set; }

        protected CadApplication(string name, string version, bool hasTrustedPaths)
        {
            Name = name;
            Version = version;
            HasTrustedPaths = hasTrustedPaths;
            Documents = new CadDocuments(this);
            _windowProc = OnMessage;
            HWND = CreateStandInWindow(_windowProc);
        }

        protected CadState State()
        {
            return new CadState(!CommandActive);
        }

        private void OnMessage(uint message, IntPtr wParam, IntPtr lParam)
        {
            if (message == WM_KEYDOWN && wParam == (IntPtr)VK_ESCAPE)
                CommandActive = false;
        }
    }

    public class AcadApplication : CadApplication
    {
        public AcadApplication(string name, string version, bool hasTrustedPaths) : base(name, version, hasTrustedPaths) {}

        public CadState GetAcadState()
        {
            return State();
        }
    }

    public class ZcadApplication : CadApplication
    {
        public ZcadApplication(string name, string version, bool hasTrustedPaths) : base(name, version, hasTrustedPaths) {}

        public CadState GetZcadState()
        {
            return State();
        }
    }

    public class CadDocuments
    {
        private readonly CadApplication _cad;
        private readonly List<CadDocument> _documents = new List<CadDocument>();
        private int _blankCount;

        public CadDocuments(CadApplication cad)
        {
            _cad = cad;
        }

        public int Count
        {
            get { return _documents.Count; }
        }

        public CadDocument Add()
        {
            _blankCount++;
            return Activate(new CadDocument(_cad, "Drawing" + _blankCount + ".dwg", ""));
        }

        public CadDocument Open(string path)
        {
            return Activate(new CadDocument(_cad, Path.GetFileName(path), path));
        }

        private CadDocument Activate(CadDocument document)
        {
            _documents.Add(document);
            _cad.ActiveDocument = document;
            return document;
        }
    }

    public class CadDocument
    {
        private readonly CadApplication _cad;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Lisp _lisp = new Lisp();

        public string Name { get; private set; }
        public string FullName { get; private set; }

        public CadDocument(CadApplication cad, string name, string fullName)
        {
            _cad = cad;
            Name = name;
            FullName = fullName;
            // TRUSTEDPATHS is the only system variable a drawing ever has here, and only when
            // Start was not given trustedPaths of false, so every other name reaches the throw in
            // GetVariable, unlike AutoCAD, which answers its whole set of system variables.
            if (cad.HasTrustedPaths)
                _variables["TRUSTEDPATHS"] = "";
        }

        public object GetVariable(string name)
        {
            if (!_variables.ContainsKey(name))
                throw new ArgumentException("Unknown system variable: " + name);
            return _variables[name];
        }

        public void SetVariable(string name, object value)
        {
            GetVariable(name);
            _variables[name] = value;
        }

        public void Save()
        {
            SaveAs(FullName == "" ? Path.GetFullPath(Name) : FullName);
        }

        public void SaveAs(string path)
        {
            // A stand-in drawing has no content of its own; the file is what a save leaves.
            File.WriteAllBytes(path, new byte[0]);
            FullName = path;
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// Each line is one command line: AutoLISP when it starts with "(", else a command.
        /// </summary>
        public void SendCommand(string text)
        {
            foreach (string line in text.Split('\n'))
            {
                string command = line.Trim();
                if (command.StartsWith("("))
                {
                    try
                    {
                        _lisp.EvalAll(command);
                    }
                    catch (Exception ex)
                    {
                        // An error stops the command line, as a CAD shows it.
                        Console.Error.WriteLine("; error: " + ex.Message);
                    }
                }
                else if (command.Length > 0)
                {
                    // A line that is not AutoLISP runs no command in this stub: it only marks one
                    // active, and the CAD stays non-quiescent until an ESC keydown reaches
                    // OnMessage, whereas AutoCAD executes the command itself.
                    _cad.CommandActive = true;
                }
            }
        }
    }
}
