using System.Collections.Generic;

// NativeRequest's fields are set by JavaScriptSerializer through reflection.
#pragma warning disable 0649

namespace SessionDesk.Companion
{
    internal class NativeRequest
    {
        public string action;
        public int? minCount;
        public List<string> names;
        public long? hwnd;
        public string targetDesktopId;
        public int? targetDesktopIndex;
        public RectInfo bounds;
    }

    internal class RectInfo
    {
        public int left;
        public int top;
        public int width;
        public int height;
    }

    internal class ErrorResponse
    {
        public bool ok;
        public string error;
        public object details;

        public static ErrorResponse Create(string error, object details)
        {
            return new ErrorResponse { ok = false, error = error, details = details };
        }
    }

    internal class PingResponse
    {
        public bool ok;
        public string version;
        public string osVersion;
        public int buildNumber;
        public string comBackend;
        public string comProbeError;
        public bool canMoveDirectly;
        public int monitorCount;
        public bool browserScoped;
        public bool browserFound;
        public int desktopCount;
    }

    internal class TopologyResponse
    {
        public bool ok;
        public List<MonitorInfo> monitors;
        public List<DesktopInfo> desktops;
        public List<WindowInfo> windows;
    }

    internal class EnsureDesktopsResponse
    {
        public bool ok;
        public string method;
        public List<DesktopInfo> desktops;
    }

    internal class MoveWindowResponse
    {
        public bool ok;
        public string method;
        public int actualDesktopIndex;
        public string actualDesktopId;
        public string error;
    }

    internal class SwitchDesktopResponse
    {
        public bool ok;
        public string method;
        public int currentDesktopIndex;
        public string currentDesktopId;
        public string error;
    }

    internal class MonitorInfo
    {
        public int index;
        public string name;
        public bool primary;
        public RectInfo bounds;
        public RectInfo workArea;
    }

    internal class DesktopInfo
    {
        public int index;
        public string id;
        public string name;
        public bool isCurrent;
    }

    internal class WindowInfo
    {
        public long hwnd;
        public int pid;
        public string title;
        public RectInfo bounds;
        public bool minimized;
        public bool maximized;
        public int monitorIndex;
        public int desktopIndex;
        public string desktopId;
    }
}
