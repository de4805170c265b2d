using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SessionDesk.Companion
{
    /// <summary>
    /// Virtual desktops through the shell's COM objects. The internal manager is undocumented and
    /// its interface ids change between Windows builds, so only the Windows 11 24H2 set is tried;
    /// the public manager can still tell which desktop a window is on.
    /// </summary>
    internal sealed class VirtualDesktopService
    {
        private static readonly Guid CLSID_ImmersiveShell = new Guid("C2F03A33-21F5-47FA-B4BB-156362A2F239");
        private static readonly Guid CLSID_VirtualDesktopManager = new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A");
        private static readonly Guid SID_VirtualDesktopManagerInternal = new Guid("C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B");
        private static readonly Guid IID_VirtualDesktopManagerInternal = new Guid("53F5CA0B-158F-4124-900C-057158060B27");
        private static readonly Guid IID_ApplicationViewCollection = new Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5");
        private static readonly Guid IID_VirtualDesktop = new Guid("3F07F4BE-B107-441A-AF0F-39D82529072C");
        private const string NoInternalManager = "The internal virtual desktop manager is not available on this Windows build.";

        [DllImport("combase.dll", CharSet = CharSet.Unicode)]
        private static extern int WindowsCreateString(string sourceString, int length, out IntPtr hstring);

        [DllImport("combase.dll")]
        private static extern IntPtr WindowsGetStringRawBuffer(IntPtr hstring, out uint length);

        [DllImport("combase.dll")]
        private static extern int WindowsDeleteString(IntPtr hstring);

        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        }

        [ComImport, Guid("372E1D3B-38D3-42E4-A15B-8AB2B178F513"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
        private interface IApplicationView
        {
        }

        [ComImport, Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IObjectArray
        {
            void GetCount(out uint count);
            void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        }

        [ComImport, Guid("3F07F4BE-B107-441A-AF0F-39D82529072C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktop
        {
            void IsViewVisible(IApplicationView view, out bool visible);
            void GetId(out Guid id);
            // HSTRING is passed as IntPtr because Mono cannot marshal UnmanagedType.HString.
            void GetName(out IntPtr name);
        }

        [ComImport, Guid("53F5CA0B-158F-4124-900C-057158060B27"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManagerInternal
        {
            void GetCount(out int count);
            void MoveViewToDesktop(IApplicationView view, IVirtualDesktop desktop);
            void CanViewMoveDesktops(IApplicationView view, out bool canMove);
            void GetCurrentDesktop(out IVirtualDesktop desktop);
            void GetDesktops(out IObjectArray desktops);
            void GetAdjacentDesktop(IVirtualDesktop from, int direction, out IVirtualDesktop desktop);
            void SwitchDesktop(IVirtualDesktop desktop);
            void SwitchDesktopAndMoveForegroundView(IVirtualDesktop desktop);
            void CreateDesktop(out IVirtualDesktop desktop);
            void MoveDesktop(IVirtualDesktop desktop, int index);
            void RemoveDesktop(IVirtualDesktop desktop, IVirtualDesktop fallback);
            void FindDesktop(ref Guid desktopId, out IVirtualDesktop desktop);
            void GetDesktopSwitchIncludeExcludeViews(IVirtualDesktop desktop, out IObjectArray include, out IObjectArray exclude);
            void SetDesktopName(IVirtualDesktop desktop, IntPtr name);
        }

        [ComImport, Guid("1841C6D7-4F9D-42C0-AF41-8747538F10E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationViewCollection
        {
            void GetViews(out IObjectArray views);
            void GetViewsByZOrder(out IObjectArray views);
            void GetViewsByAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string id, out IObjectArray views);
            void GetViewForHwnd(IntPtr hWnd, out IApplicationView view);
        }

        [ComImport, Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IVirtualDesktopManager
        {
            void IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out bool onCurrentDesktop);
            void GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);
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
            catch
            {
                PublicManager = null;
            }

            try
            {
                var shell = (IServiceProvider)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ImmersiveShell));
                Manager = (IVirtualDesktopManagerInternal)QueryService(shell, SID_VirtualDesktopManagerInternal, IID_VirtualDesktopManagerInternal);
                Views = (IApplicationViewCollection)QueryService(shell, IID_ApplicationViewCollection, IID_ApplicationViewCollection);
            }
            catch (Exception ex)
            {
                Manager = null;
                Views = null;
                ProbeError = ex.GetType().Name + ": " + ex.Message;
            }
        }

        public string ComBackend
        {
            get { return Manager != null ? "win11_24h2" : PublicManager != null ? "public" : "none"; }
        }

        public bool CanMoveDirectly
        {
            get { return Manager != null; }
        }

        public List<DesktopInfo> GetDesktops()
        {
            var result = new List<DesktopInfo>();
            if (Manager == null)
                return result;

            IVirtualDesktop current;
            Manager.GetCurrentDesktop(out current);
            var currentId = GetId(current);
            foreach (var desktop in ListDesktops())
            {
                IntPtr name;
                desktop.GetName(out name);
                var id = GetId(desktop);
                result.Add(new DesktopInfo
                {
                    index = result.Count,
                    id = id.ToString(),
                    name = ReadAndDeleteHString(name),
                    isCurrent = id == currentId
                });
            }
            return result;
        }

        public List<DesktopInfo> EnsureDesktops(int minCount, List<string> names, out string method)
        {
            if (Manager == null)
            {
                method = "none";
                return GetDesktops();
            }

            int count;
            Manager.GetCount(out count);
            for (; count < minCount; count++)
            {
                IVirtualDesktop created;
                Manager.CreateDesktop(out created);
            }

            var desktops = GetDesktops();
            var objects = ListDesktops();
            for (int i = 0; names != null && i < names.Count && i < desktops.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(names[i]) || names[i] == desktops[i].name)
                    continue;
                IntPtr name;
                WindowsCreateString(names[i], names[i].Length, out name);
                try
                {
                    Manager.SetDesktopName(objects[i], name);
                }
                finally
                {
                    WindowsDeleteString(name);
                }
            }
            method = "com";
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
            if (PublicManager == null)
                return Guid.Empty;
            try
            {
                Guid id;
                PublicManager.GetWindowDesktopId(hWnd, out id);
                return id;
            }
            catch (COMException)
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
                IApplicationView view;
                Views.GetViewForHwnd(hWnd, out view);
                IVirtualDesktop desktop;
                if (desktopId != Guid.Empty)
                    Manager.FindDesktop(ref desktopId, out desktop);
                else
                    desktop = ListDesktops()[index];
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

        private static object QueryService(IServiceProvider provider, Guid service, Guid riid)
        {
            object result;
            provider.QueryService(ref service, ref riid, out result);
            return result;
        }

        private static List<IVirtualDesktop> ListDesktops()
        {
            IObjectArray array;
            Manager.GetDesktops(out array);
            uint count;
            array.GetCount(out count);
            var desktops = new List<IVirtualDesktop>();
            for (uint i = 0; i < count; i++)
            {
                var iid = IID_VirtualDesktop;
                object item;
                array.GetAt(i, ref iid, out item);
                desktops.Add((IVirtualDesktop)item);
            }
            return desktops;
        }

        private static Guid GetId(IVirtualDesktop desktop)
        {
            Guid id;
            desktop.GetId(out id);
            return id;
        }

        private static string ReadAndDeleteHString(IntPtr hstring)
        {
            try
            {
                uint length;
                var buffer = WindowsGetStringRawBuffer(hstring, out length);
                return Marshal.PtrToStringUni(buffer, (int)length);
            }
            finally
            {
                WindowsDeleteString(hstring);
            }
        }
    }
}
