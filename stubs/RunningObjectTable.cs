// Stand-in for the Windows running object table that a CAD registers in. One table serves every
// stand-in CAD of the process; libole32.so (stubs/ole32.c) hands it to CadRotHelper.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace CadStub
{
    public class RunningObjectTable : IRunningObjectTable
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        [DllImport("ole32.dll")]
        private static extern void SetRunningObjectTable(IRunningObjectTable rot);

        private static RunningObjectTable _shared;

        private readonly Dictionary<int, KeyValuePair<IMoniker, object>> _entries = new Dictionary<int, KeyValuePair<IMoniker, object>>();
        private int _lastCookie;

        /// <summary>
        /// The process's table, made and handed to the native ole32 stand-in on first use.
        /// </summary>
        public static RunningObjectTable Shared
        {
            get
            {
                if (_shared == null)
                {
                    _shared = new RunningObjectTable();
                    SetRunningObjectTable(_shared);
                }
                return _shared;
            }
        }

        public int Register(int grfFlags, object punkObject, IMoniker pmkObjectName)
        {
            _entries[++_lastCookie] = new KeyValuePair<IMoniker, object>(pmkObjectName, punkObject);
            return _lastCookie;
        }

        public void Revoke(int dwRegister)
        {
            // An unknown cookie is silently ignored here, where the Windows table reports an
            // invalid-argument error, which this void interop signature turns into an exception.
            _entries.Remove(dwRegister);
        }

        public int GetObject(IMoniker pmkObjectName, out object ppunkObject)
        {
            string wanted = DisplayName(pmkObjectName);
            foreach (KeyValuePair<IMoniker, object> entry in _entries.Values)
            {
                if (DisplayName(entry.Key) == wanted)
                {
                    ppunkObject = entry.Value;
                    return 0;
                }
            }
            ppunkObject = null;
            return MK_E_UNAVAILABLE;
        }

        public void EnumRunning(out IEnumMoniker ppenumMoniker)
        {
            List<IMoniker> monikers = new List<IMoniker>();
            foreach (KeyValuePair<IMoniker, object> entry in _entries.Values)
                monikers.Add(entry.Key);
            ppenumMoniker = new MonikerEnumerator(monikers);
        }

        private static string DisplayName(IMoniker moniker)
        {
            string name;
            moniker.GetDisplayName(null, null, out name);
            return name;
        }

        /// <summary>
        /// IsRunning, NoteChangeTime and GetTimeOfLastChange throw here, unlike the Windows table,
        /// which implements them.
        /// </summary>
        public int IsRunning(IMoniker pmkObjectName) { throw new NotSupportedException(); }
        public void NoteChangeTime(int dwRegister, ref FILETIME pfiletime) { throw new NotSupportedException(); }
        public int GetTimeOfLastChange(IMoniker pmkObjectName, out FILETIME pfiletime) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Enumerates a snapshot of the table's monikers.
    /// </summary>
    public class MonikerEnumerator : IEnumMoniker
    {
        private const int S_FALSE = 1;

        private readonly List<IMoniker> _monikers;
        private int _next;

        public MonikerEnumerator(List<IMoniker> monikers)
        {
            _monikers = monikers;
        }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && _next < _monikers.Count)
                rgelt[fetched++] = _monikers[_next++];
            if (pceltFetched != IntPtr.Zero)
                Marshal.WriteInt32(pceltFetched, fetched);
            return fetched == celt ? 0 : S_FALSE;
        }

        public int Skip(int celt) { throw new NotSupportedException(); }
        /// <summary>
        /// Reset, Skip and Clone throw here, while the Windows enumerator supports them, so a
        /// caller can walk the snapshot only once, through Next.
        /// </summary>
        public void Reset() { throw new NotSupportedException(); }
        public void Clone(out IEnumMoniker ppenum) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// A moniker that is no more than its display name, such as "!AutoCAD.Application.24".
    /// </summary>
    public class NameMoniker : IMoniker
    {
        private readonly string _name;

        public NameMoniker(string name)
        {
            _name = name;
        }

        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName)
        {
            ppszDisplayName = _name;
        }

        public void GetClassID(out Guid pClassID) { throw new NotSupportedException(); }
        public int IsDirty() { throw new NotSupportedException(); }
        public void Load(IStream pStm) { throw new NotSupportedException(); }
        public void Save(IStream pStm, bool fClearDirty) { throw new NotSupportedException(); }
        public void GetSizeMax(out long pcbSize) { throw new NotSupportedException(); }
        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult) { throw new NotSupportedException(); }
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj) { throw new NotSupportedException(); }
        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced) { throw new NotSupportedException(); }
        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite) { throw new NotSupportedException(); }
        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker) { throw new NotSupportedException(); }
        public int IsEqual(IMoniker pmkOtherMoniker) { throw new NotSupportedException(); }
        public void Hash(out int pdwHash) { throw new NotSupportedException(); }
        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning) { throw new NotSupportedException(); }
        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out FILETIME pFileTime) { throw new NotSupportedException(); }
        public void Inverse(out IMoniker ppmk) { throw new NotSupportedException(); }
        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix) { throw new NotSupportedException(); }
        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath) { throw new NotSupportedException(); }
        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut) { throw new NotSupportedException(); }
        public int IsSystemMoniker(out int pdwMksys) { throw new NotSupportedException(); }
    }
}
