/*
 * Runs a browser companion process that answers JSON requests about monitors, virtual desktops and
 * browser windows, either once from the command line or as a Chrome native messaging host. Main
 * sets DPI awareness and creates one VirtualDesktopService, which is shared by all requests in
 * that process. With "--cli" it handles a single JSON argument and prints the reply; otherwise it
 * reads length-prefixed frames from stdin until the stream closes. Each request goes through
 * ProcessMessageJson, then Dispatch, then one handler, and the reply is serialized by the shared
 * JavaScriptSerializer. Bad JSON and handler exceptions become JSON error replies, while broken
 * framing ends the process with exit code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SessionDesk.Companion {
    internal static class Program {
        private const string CompanionVersion = "1.0.0";
        /// <summary>
        /// Applied twice: to the UTF-8 byte count of the CLI payload and to the length header of
        /// each frame, so 4,194,304 bytes is the largest accepted request either way.
        /// </summary>
        private const int MaxMessageBytes = 4 * 1024 * 1024; // 4 MB max inbound message
        /// <summary>
        /// Any reply whose encoded size is larger than this is replaced by a short error reply in
        /// WriteFramedMessage.
        /// </summary>
        private const int MaxResponseBytes = 1024 * 1024; // 1 MB max outbound response message

        /// <summary>
        /// STAThread makes the main thread a single-threaded COM apartment, and every request is
        /// handled on this one thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args) {
            // Runs first, before any display or window query in either mode.
            DisplayEnumerator.EnablePerMonitorDpiAwareness();
            var vdService = new VirtualDesktopService();

            // Handle command-line testing mode: --cli "{\"action\": \"ping\"}"
            if (args != null && args.Length >= 2 && string.Equals(args[0], "--cli", StringComparison.Ordinal)) {
                // In CLI mode, args hold the payload, so BrowserScope.Initialize(args) is skipped
                // and scoping is switched off instead.
                BrowserScope.DisableForCli();
                var cliPayload = args[1] ?? string.Empty;
                // Size is measured in UTF-8 bytes, not characters, so it matches the limit used on
                // the wire.
                if (Encoding.UTF8.GetByteCount(cliPayload) > MaxMessageBytes) {
                    Console.WriteLine(Serialize(ErrorResponse.Create("Request exceeds maximum allowed size.", null)));
                    return 1;
                }

                var cliResponse = ProcessMessageJson(cliPayload, vdService);
                // UTF8Encoding(false) writes no byte-order mark, so the output starts directly
                // with the JSON text.
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.WriteLine(cliResponse);
                // Exit code 0 only means a reply was produced; the reply itself may still carry
                // ok=false.
                return 0;
            }

            BrowserScope.Initialize(args);

            // Standard Chrome Native Messaging (length-prefixed stdin/stdout streams)
            return RunNativeMessagingLoop(vdService);
        }

        /// <summary>
        /// Each request is a 4-byte length followed by that many UTF-8 JSON bytes, and gets exactly
        /// one framed reply. The loop returns 0 when the stream ends cleanly between frames, and 1
        /// after sending an error frame for a short or out-of-range frame.
        /// </summary>
        private static int RunNativeMessagingLoop(VirtualDesktopService vdService) {
            using (var stdin = Console.OpenStandardInput())
            using (var stdout = Console.OpenStandardOutput()) {
                var lengthBuffer = new byte[4];

                while (true) {
                    // A result of 0 means stdin ended before any header byte arrived, which is the
                    // normal way to shut down.
                    var bytesRead = ReadExact(stdin, lengthBuffer, 0, 4);
                    if (bytesRead == 0) {
                        return 0; // Standard input closed, exit gracefully
                    }

                    // Reached when 1 to 3 header bytes arrive and then the stream ends.
                    if (bytesRead < 4) {
                        WriteFramedMessage(stdout, Serialize(ErrorResponse.Create("Truncated native message header.", null)));
                        return 1;
                    }

                    // BitConverter uses the machine's native byte order, which is also what native
                    // messaging uses. For example, bytes 10 00 00 00 give 16 on a little-endian
                    // machine.
                    var messageLength = BitConverter.ToUInt32(lengthBuffer, 0);
                    // The upper bound is checked before allocating, so the (int) casts below
                    // cannot overflow, since 4 MB is far below int.MaxValue.
                    if (messageLength == 0 || messageLength > MaxMessageBytes) {
                        WriteFramedMessage(stdout, Serialize(ErrorResponse.Create("Message length out of permitted bounds.", null)));
                        return 1;
                    }

                    var messageBuffer = new byte[messageLength];
                    var bytesReadMsg = ReadExact(stdin, messageBuffer, 0, (int)messageLength);
                    if (bytesReadMsg < (int)messageLength) {
                        WriteFramedMessage(stdout, Serialize(ErrorResponse.Create("Truncated native message payload.", null)));
                        return 1;
                    }

                    var requestJson = Encoding.UTF8.GetString(messageBuffer);
                    var responseJson = ProcessMessageJson(requestJson, vdService);
                    WriteFramedMessage(stdout, responseJson);
                }
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this keeps reading until count is
        /// reached or Read returns 0. For example, with count 4, reads of 3 and then 0 return 3,
        /// and the caller treats that as truncation.
        /// </summary>
        private static int ReadExact(Stream stream, byte[] buffer, int offset, int count) {
            int totalRead = 0;
            while (totalRead < count) {
                int r = stream.Read(buffer, offset + totalRead, count - totalRead);
                if (r <= 0) break;
                totalRead += r;
            }
            return totalRead;
        }

        private static void WriteFramedMessage(Stream stdout, string json) {
            // A null reply is sent as "{}".
            var rawBytes = Encoding.UTF8.GetBytes(json ?? "{}");
            // The check is on encoded bytes, so multi-byte characters count fully; the short error
            // reply used as a replacement always fits.
            if (rawBytes.Length > MaxResponseBytes) {
                rawBytes = Encoding.UTF8.GetBytes(Serialize(ErrorResponse.Create("Response exceeds the 1 MB native messaging limit.", null)));
            }

            // The header is written in native byte order, matching how headers are read in the
            // loop.
            var lengthBytes = BitConverter.GetBytes((uint)rawBytes.Length);
            stdout.Write(lengthBytes, 0, 4);
            stdout.Write(rawBytes, 0, rawBytes.Length);
            // Flushing sends the frame right away, before the loop blocks waiting for the next
            // header.
            stdout.Flush();
        }

        /// <summary>
        /// Always returns a JSON string. For a handler exception, only the exception type name is
        /// included, e.g. "Request failed: InvalidOperationException", never its message.
        /// </summary>
        private static string ProcessMessageJson(string requestJson, VirtualDesktopService vdService) {
            NativeRequest request;
            try {
                request = Json.Deserialize<NativeRequest>(requestJson);
            } catch {
                return Serialize(ErrorResponse.Create("Invalid JSON payload.", null));
            }

            if (request == null || string.IsNullOrWhiteSpace(request.action)) {
                return Serialize(ErrorResponse.Create("Missing required 'action' field.", null));
            }

            // Trimming lets " ping " match; the match stays case-sensitive because the switch
            // compares strings ordinally.
            var action = request.action.Trim();

            try {
                return Dispatch(action, request, vdService);
            } catch (Exception ex) {
                return Serialize(ErrorResponse.Create("Request failed: " + ex.GetType().Name, null));
            }
        }

        /// <summary>
        /// Only these five exact action names are handled; any other name gets an error reply and
        /// no handler runs.
        /// </summary>
        private static string Dispatch(string action, NativeRequest req, VirtualDesktopService vdService) {
            switch (action) {
                case "ping":
                    return Serialize(HandlePing(vdService));

                case "get_topology":
                    return Serialize(HandleGetTopology(vdService));

                case "ensure_desktops":
                    return Serialize(HandleEnsureDesktops(req, vdService));

                case "move_window":
                    return Serialize(HandleMoveWindow(req, vdService));

                case "switch_desktop":
                    return Serialize(HandleSwitchDesktop(req, vdService));

                default:
                    return Serialize(ErrorResponse.Create("Unsupported or disallowed action.", null));
            }
        }

        /// <summary>
        /// When scoping is off, browserFound is reported as true; when it is on, browserFound is
        /// true only if BrowserPid is positive.
        /// </summary>
        private static PingResponse HandlePing(VirtualDesktopService vdService) {
            int build;
            var osVersion = GetOsVersionInfo(out build);
            var monitors = DisplayEnumerator.GetMonitors();
            var desktops = vdService.GetDesktops();

            return new PingResponse {
                ok = true,
                version = CompanionVersion,
                osVersion = osVersion,
                buildNumber = build,
                comBackend = vdService.ComBackend,
                comProbeError = VirtualDesktopService.ProbeError,
                canMoveDirectly = vdService.CanMoveDirectly,
                monitorCount = monitors.Count,
                browserScoped = BrowserScope.Enabled,
                browserFound = BrowserScope.Enabled ? BrowserScope.BrowserPid > 0 : true,
                desktopCount = desktops.Count
            };
        }

        private static TopologyResponse HandleGetTopology(VirtualDesktopService vdService) {
            var monitors = DisplayEnumerator.GetMonitors();
            var desktops = vdService.GetDesktops();
            // The monitors and desktops fetched just above are passed in, so all three lists in
            // the reply come from this one request.
            var windows = WindowEnumerator.EnumerateBrowserWindows(monitors, desktops, vdService);

            return new TopologyResponse {
                ok = true,
                monitors = monitors,
                desktops = desktops,
                windows = windows
            };
        }

        private static object HandleEnsureDesktops(NativeRequest req, VirtualDesktopService vdService) {
            // A missing minCount defaults to 1, and the value is clamped to 1..24, e.g. 0 becomes
            // 1 and 30 becomes 24.
            int minCount = req.minCount != null ? req.minCount.Value : 1;
            if (minCount < 1) minCount = 1;
            if (minCount > 24) minCount = 24; // Cap virtual desktop creation at 24 for safety

            string method;
            var desktops = vdService.EnsureDesktops(minCount, req.names, out method);

            return new EnsureDesktopsResponse {
                ok = true,
                method = method,
                desktops = desktops
            };
        }

        /// <summary>
        /// Steps run in order: check hwnd, verify it is a browser window, resolve the target
        /// desktop, optionally apply bounds, move, then read back. A failure in the first three
        /// steps returns before the window is changed.
        /// </summary>
        private static object HandleMoveWindow(NativeRequest req, VirtualDesktopService vdService) {
            if (req.hwnd == null || req.hwnd.Value <= 0) {
                return ErrorResponse.Create("Invalid or missing 'hwnd' parameter.", null);
            }

            var hWnd = new IntPtr(req.hwnd.Value);
            int classCheckPid;
            string classCheckMessage;

            if (!WindowEnumerator.IsVerifiedBrowserWindow(hWnd, out classCheckPid, out classCheckMessage)) {
                return ErrorResponse.Create("Target HWND is not a verified Chromium browser window.", null);
            }

            var desktops = vdService.GetDesktops();
            var targetIndex = VirtualDesktopService.ResolveDesktopIndex(desktops, req.targetDesktopId, req.targetDesktopIndex);
            if (targetIndex < 0 || targetIndex >= desktops.Count) {
                return ErrorResponse.Create("Target desktop could not be resolved.", null);
            }

            Guid targetDesktopGuid;
            // If the id does not parse, the Guid stays Guid.Empty; the resolved index is passed to
            // the move as well.
            Guid.TryParse(desktops[targetIndex].id, out targetDesktopGuid);

            // Optionally resize/position window before moving
            if (req.bounds != null) {
                // Bounds are applied before the move, so they remain in effect even if the move
                // then fails.
                WindowEnumerator.ApplyWindowBounds(hWnd, req.bounds);
            }

            string method;
            string errorMessage;
            var success = vdService.MoveWindowToDesktop(hWnd, targetDesktopGuid, targetIndex, out method, out errorMessage);

            // On failure, the reply reports the desktop the window is actually on, found by
            // querying the service again.
            if (!success) {
                return new MoveWindowResponse {
                    ok = false,
                    method = method,
                    actualDesktopIndex = VirtualDesktopService.FindDesktopIndexById(desktops, vdService.GetWindowDesktopId(hWnd)),
                    actualDesktopId = vdService.GetWindowDesktopId(hWnd).ToString(),
                    error = errorMessage
                };
            }

            var actualDesktopGuid = vdService.GetWindowDesktopId(hWnd);
            var actualDesktopIndex = VirtualDesktopService.FindDesktopIndexById(desktops, actualDesktopGuid);
            // If the readback gives Guid.Empty, the id comes from the resolved target index.
            var actualDesktopId = actualDesktopGuid != Guid.Empty ? actualDesktopGuid.ToString() : desktops[targetIndex].id;

            return new MoveWindowResponse {
                ok = true,
                method = method,
                actualDesktopIndex = actualDesktopIndex,
                actualDesktopId = actualDesktopId
            };
        }

        /// <summary>
        /// At least one of index or id must be given; both are passed to SwitchDesktop, which picks
        /// the target.
        /// </summary>
        private static object HandleSwitchDesktop(NativeRequest req, VirtualDesktopService vdService) {
            if (req.targetDesktopIndex == null && string.IsNullOrWhiteSpace(req.targetDesktopId)) {
                return ErrorResponse.Create("Missing 'targetDesktopIndex' or 'targetDesktopId'.", null);
            }

            string method;
            int currIndex;
            string currId;
            string errorMessage;
            var success = vdService.SwitchDesktop(req.targetDesktopIndex, req.targetDesktopId, out method, out currIndex, out currId, out errorMessage);

            // ok mirrors the service result, and the current desktop and error come from its out
            // values in either case.
            return new SwitchDesktopResponse {
                ok = success,
                method = method,
                currentDesktopIndex = currIndex,
                currentDesktopId = currId,
                error = errorMessage
            };
        }

        /// <summary>
        /// Builds 22000 and above are named Windows 11. For example, build "22631", UBR 4169 and
        /// DisplayVersion "23H2" give "Windows 11 23H2 (Build 22631.4169)". Any registry exception
        /// is swallowed, which leaves the Environment.OSVersion build in place.
        /// </summary>
        private static string GetOsVersionInfo(out int buildNumber) {
            // Baseline from Environment.OSVersion; registry values override it when available.
            buildNumber = Environment.OSVersion.Version.Build;
            var ubr = 0;
            string displayVersion = null;

            try {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false)) {
                    if (key != null) {
                        var buildStr = key.GetValue("CurrentBuildNumber") as string;
                        int parsedBuild;
                        if (!string.IsNullOrEmpty(buildStr) && int.TryParse(buildStr, out parsedBuild)) {
                            buildNumber = parsedBuild;
                        }

                        var ubrVal = key.GetValue("UBR");
                        // UBR is stored as a DWORD and comes back as a boxed int; any other type
                        // is ignored.
                        if (ubrVal is int) {
                            ubr = (int)ubrVal;
                        }

                        displayVersion = key.GetValue("DisplayVersion") as string; // e.g. "24H2"
                    }
                }
            } catch { }

            // Determine Windows version family
            var versionName = buildNumber >= 22000 ? "Windows 11" : "Windows 10";
            // A blank DisplayVersion and a UBR of 0 are left out of the string.
            var displayPart = !string.IsNullOrWhiteSpace(displayVersion) ? " " + displayVersion : string.Empty;
            var ubrPart = ubr > 0 ? "." + ubr : string.Empty;
            return string.Concat(versionName, displayPart, " (Build ", buildNumber, ubrPart, ")");
        }

        private static string Serialize(object obj) {
            return Json.Serialize(obj);
        }

        /// <summary>
        /// One serializer is shared by all requests. Its 8 MB MaxJsonLength is above the 4 MB
        /// request cap, so accepted requests are never rejected for length. Input nested deeper
        /// than 32 levels throws during deserialization and is reported as invalid JSON.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer {
            MaxJsonLength = 8 * 1024 * 1024,
            RecursionLimit = 32
        };
    }
}
