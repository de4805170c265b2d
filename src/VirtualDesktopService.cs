using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SessionDesk.Companion
{
    // The shell's internal desktop manager is undocumented and changes its ids between builds;
    // only the Windows 11 24H2 set is tried.
    internal sealed class VirtualDesktopService
    {
        private static readonly Guid CLSID_ImmersiveShell = new Guid("C2F03A33-21F5-47FA-B4BB-156362A2F239");
        private static readonly Guid CLSID_VirtualDesktopManager = new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A");
        private static readonly Guid SID_VirtualDesktopManagerInternal = new Guid("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");
        private const string NoInternalManager = "The internal virtual desktop manager is not available.";

        [DllImport("combase.dll", CharSet = CharSet.Unicode)]
        private static extern int WindowsCreateString(string sourceString, int length, out IntPtr hstring);

        [DllImport("combase.dll")]
        private static extern IntPtr WindowsGetStringRawBuffer(IntPtr hstring, out uint length);

        [DllImport("combase.dll")]
        private static extern int WindowsDeleteString(IntPtr hstring);

        // Each method's last out parameter is its return value; a slot never called has no
        // parameters, as only its place matters. HSTRING is an IntPtr: Mono cannot marshal HString.
        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        [ComImport, Guid("372E1D3B-38D3-42E4-A15B-8AB2B178F513"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        private interface IApplicationView
        {
        }

        [ComImport, Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IObjectArray
        {
            uint GetCount();
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object GetAt(uint index, ref Guid riid);
        }

        [ComImport, Guid("3F07F4BE-B107-441A-AF0F-39D82529072C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktop
        {
            void IsViewVisible();
            Guid GetId();
            IntPtr GetName();
        }

        [ComImport, Guid("53F5CA0B-158F-4124-900C-057158060B27"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManagerInternal
        {
            int GetCount();
            void MoveViewToDesktop(IApplicationView view, IVirtualDesktop desktop);
            void CanViewMoveDesktops();
            IVirtualDesktop GetCurrentDesktop();
            IObjectArray GetDesktops();
            void GetAdjacentDesktop();
            void SwitchDesktop(IVirtualDesktop desktop);
            void SwitchDesktopAndMoveForegroundView();
            IVirtualDesktop CreateDesktop();
            void MoveDesktop();
            void RemoveDesktop();
            IVirtualDesktop FindDesktop(ref Guid desktopId);
            void GetDesktopSwitchIncludeExcludeViews();
            void SetDesktopName(IVirtualDesktop desktop, IntPtr name);
        }

        [ComImport, Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationViewCollection
        {
            void GetViews();
            void GetViewsByZOrder();
            void GetViewsByAppUserModelId();
            IApplicationView GetViewForHwnd(IntPtr hWnd);
        }

        [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManager
        {
            void IsWindowOnCurrentVirtualDesktop();
            Guid GetWindowDesktopId(IntPtr topLevelWindow);
        }

        private static readonly IVirtualDesktopManagerInternal Manager;
        private static readonly IApplicationViewCollection Views;
        private static readonly IVirtualDesktopManager PublicManager;

        public static string ProbeError { get; private set; }

        // The probe runs once per process, however many services are created.
        static VirtualDesktopService()
        {
            try
            {
                PublicManager = (IVirtualDesktopManager)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_VirtualDesktopManager));
            }
            catch { }

            try
            {
                var shell = (IServiceProvider)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ImmersiveShell));
                var service = SID_VirtualDesktopManagerInternal;
                var iid = typeof(IVirtualDesktopManagerInternal).GUID;
                Manager = (IVirtualDesktopManagerInternal)shell.QueryService(ref service, ref iid);
                service = iid = typeof(IApplicationViewCollection).GUID;
                Views = (IApplicationViewCollection)shell.QueryService(ref service, ref iid);
            }
            catch (Exception ex)
            {
                Manager = null;
                Views = null;
                ProbeError = ex.GetType().Name + ": " + ex.Message;
            }
        }

        public string ComBackend => Manager != null ? "win11_24h2" : PublicManager != null ? "public" : "none";

        public bool CanMoveDirectly => Manager != null;

        public List<DesktopInfo> GetDesktops()
        {
            var result = new List<DesktopInfo>();
            if (Manager == null)
                return result;

            var currentId = Manager.GetCurrentDesktop().GetId();
            foreach (var desktop in ListDesktops())
            {
                var id = desktop.GetId();
                result.Add(new DesktopInfo
                {
                    index = result.Count,
                    id = id.ToString(),
                    name = ReadAndDeleteHString(desktop.GetName()),
                    isCurrent = id == currentId
                });
            }
            return result;
        }

        public List<DesktopInfo> EnsureDesktops(int minCount, List<string> names, out string method)
        {
            method = Manager != null ? "com" : "none";
            if (Manager == null)
                return GetDesktops();

            for (int count = Manager.GetCount(); count < minCount; count++)
                Manager.CreateDesktop();

            var objects = ListDesktops();
            for (int i = 0; names != null && i < names.Count && i < objects.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(names[i]) || names[i] == ReadAndDeleteHString(objects[i].GetName()))
                    continue;
                IntPtr name;
                WindowsCreateString(names[i], names[i].Length, out name);
                Manager.SetDesktopName(objects[i], name);
                WindowsDeleteString(name);
            }
            return GetDesktops();
        }

        public static int ResolveDesktopIndex(List<DesktopInfo> desktops, string id, int? index)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                Guid guid;
                return Guid.TryParse(id, out guid) ? FindDesktopIndexById(desktops, guid) : -1;
            }
            return index ?? -1;
        }

        public static int FindDesktopIndexById(List<DesktopInfo> desktops, Guid guid)
        {
            var id = guid.ToString();
            return desktops.FindIndex(d => d.id == id);
        }

        public Guid GetWindowDesktopId(IntPtr hWnd)
        {
            try
            {
                return PublicManager != null ? PublicManager.GetWindowDesktopId(hWnd) : Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        public bool MoveWindowToDesktop(IntPtr hWnd, Guid desktopId, int index, out string method, out string error)
        {
            method = Manager != null ? "com" : "none";
            error = Manager != null ? null : NoInternalManager;
            if (Manager == null)
                return false;
            try
            {
                var view = Views.GetViewForHwnd(hWnd);
                var desktop = desktopId != Guid.Empty ? Manager.FindDesktop(ref desktopId) : ListDesktops()[index];
                Manager.MoveViewToDesktop(view, desktop);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        public bool SwitchDesktop(int? index, string id, out string method, out int currIndex, out string currId, out string error)
        {
            method = Manager != null ? "com" : "none";
            error = Manager != null ? null : NoInternalManager;
            currIndex = -1;
            currId = null;
            if (Manager == null)
                return false;

            var desktops = GetDesktops();
            var target = ResolveDesktopIndex(desktops, id, index);
            if (target < 0 || target >= desktops.Count)
            {
                error = "Target desktop could not be resolved.";
                return false;
            }
            Manager.SwitchDesktop(ListDesktops()[target]);

            // The current desktop is read back, since the shell may refuse a switch silently.
            desktops = GetDesktops();
            currIndex = desktops.FindIndex(d => d.isCurrent);
            currId = currIndex >= 0 ? desktops[currIndex].id : null;
            return true;
        }

        private static List<IVirtualDesktop> ListDesktops()
        {
            var array = Manager.GetDesktops();
            var iid = typeof(IVirtualDesktop).GUID;
            var desktops = new List<IVirtualDesktop>();
            for (uint i = 0, count = array.GetCount(); i < count; i++)
                desktops.Add((IVirtualDesktop)array.GetAt(i, ref iid));
            return desktops;
        }

        private static string ReadAndDeleteHString(IntPtr hstring)
        {
            uint length;
            var text = Marshal.PtrToStringUni(WindowsGetStringRawBuffer(hstring, out length), (int)length);
            WindowsDeleteString(hstring);
            return text;
        }
    }
}
