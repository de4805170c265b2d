using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built program under mono on the stand-in for Windows. JSON is written with ' for ".
public class CompanionTests
{
    const string World = "stubs/world.txt", Personal = "5c8e1f2a-3d4b-4c6e-8f9a-0b1c2d3e4f52";
    static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, World)) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    static string Q(string json) => json.Replace('\'', '"');

    static string Run(byte[] input, string world, params string[] args)
    {
        var start = new ProcessStartInfo("mono", ["src/bin/Debug/net48/SessionDesk.Companion.exe", .. args])
        {
            WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.Environment["LD_LIBRARY_PATH"] = "stubs/bin";
        start.Environment["STANDIN_WORLD"] = world;
        using var process = Process.Start(start)!;
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        var bytes = output.ToArray();
        var text = process.ExitCode + (args[0] == "--cli" ? Encoding.UTF8.GetString(bytes) : "");
        for (int at = 0; args[0] != "--cli" && at < bytes.Length; at += 4 + BitConverter.ToInt32(bytes, at))
            text += "\n" + Encoding.UTF8.GetString(bytes, at + 4, BitConverter.ToInt32(bytes, at));
        return text;
    }

    static string Cli(string request) => Run([], World, "--cli", Q(request));

    static byte[] Frames(params string[] requests) =>
        [.. requests.Select(r => Encoding.UTF8.GetBytes(Q(r))).SelectMany(r => BitConverter.GetBytes(r.Length).Concat(r))];

    static string Native(params string[] requests) => Run(Frames(requests), World, "chrome-extension://x/");

    static void Has(string output, string part) => Assert.Contains(Q(part), output);

    static string All(string output, string key) => string.Join(",", Regex.Matches(output, "\"" + key + "\":\"?([^\",]*)").Select(m => m.Groups[1].Value));

    [Fact]
    public void Ping()
    {
        Has(Cli("{'action':'ping'}"), "'comBackend':'win11_24h2','comProbeError':null,'canMoveDirectly':true,'monitorCount':2,'browserScoped':false,'browserFound':true,'desktopCount':2");
    }

    [Fact]
    public void GetTopologyListsMonitorsAndTheVisibleTitledBrowserWindows()
    {
        var output = Cli("{'action':'get_topology'}");
        Assert.Equal("true,false", All(output, "primary"));
        Assert.Equal("1001,1002,1003,2001", All(output, "hwnd"));
        Assert.Equal("false,false,true,false;false,true,false,false;0,1,0,1;0,1,0,1", All(output, "minimized") + ";" + All(output, "maximized") + ";" + All(output, "monitorIndex") + ";" + All(output, "desktopIndex"));
    }

    [Fact]
    public void EnsureDesktopsCreatesAndNamesThemAndClampsTheCount()
    {
        var output = Cli("{'action':'ensure_desktops','minCount':4,'names':['Mail',' ','Code','Music']}");
        Assert.Equal("com;Mail,Personal,Code,Music", All(output, "method") + ";" + All(output, "name"));
        Assert.Equal(2, Regex.Count(Cli("{'action':'ensure_desktops','minCount':0}"), "isCurrent"));
        Assert.Equal(24, Regex.Count(Cli("{'action':'ensure_desktops','minCount':100}"), "isCurrent"));
    }

    [Fact]
    public void MoveWindowRestoresAndPlacesAMinimizedWindowOnAnotherDesktop()
    {
        var output = Native("{'action':'move_window','hwnd':1003,'targetDesktopId':'" + Personal + "','bounds':{'left':10,'top':20,'width':300,'height':400}}", "{'action':'get_topology'}");
        Has(output, "{'ok':true,'method':'com','actualDesktopIndex':1,'actualDesktopId':'" + Personal);
        Has(output, "'Music - Chrome','bounds':{'left':10,'top':20,'width':300,'height':400},'minimized':false,'maximized':false,'monitorIndex':0,'desktopIndex':1,");
    }

    [Fact]
    public void MoveWindowRefusesBadTargets()
    {
        var output = Native("{'action':'move_window'}", "{'action':'move_window','hwnd':3001,'targetDesktopIndex':0}",
            "{'action':'move_window','hwnd':2001,'targetDesktopIndex':0}", "{'action':'move_window','hwnd':1001,'targetDesktopIndex':2}");
        Assert.Equal("Invalid or missing \\u0027hwnd\\u0027 parameter.,Target HWND is not a verified Chromium browser window.,Target HWND is not a verified Chromium browser window.,Target desktop could not be resolved.", All(output, "error"));
    }

    [Fact]
    public void SwitchDesktopByIdOrIndexReportsTheCurrentDesktop()
    {
        Assert.Equal("1,0", All(Native("{'action':'switch_desktop','targetDesktopId':'" + Personal + "'}", "{'action':'switch_desktop','targetDesktopIndex':0}"), "currentDesktopIndex"));
        Has(Cli("{'action':'switch_desktop'}"), "'error':'Missing \\u0027targetDesktopIndex\\u0027 or \\u0027targetDesktopId\\u0027.'");
        Has(Cli("{'action':'switch_desktop','targetDesktopId':'" + Personal.Replace('5', '6') + "'}"), "{'ok':false,'method':'com'");
    }

    [Fact]
    public void BadRequestsAreRefusedAndBadFramesEndTheSession()
    {
        var output = Native("[1]", "{'hwnd':1}", "{'action':'Ping'}");
        Assert.Equal("0:Invalid JSON payload.,Missing required \\u0027action\\u0027 field.,Unsupported or disallowed action.", output[0] + ":" + All(output, "error"));
        Assert.StartsWith(Q("1\n{'ok':false,'error':'Message length out of permitted bounds.'"), Run([0, 0, 0, 0], World, "x"));
        Assert.StartsWith(Q("1\n{'ok':false,'error':'Truncated native message header.'"), Run([5, 0], World, "x"));
        Assert.StartsWith(Q("1\n{'ok':false,'error':'Truncated native message payload.'"), Run([9, 0, 0, 0, 123], World, "x"));
    }

    [Fact]
    public void ScopingFollowsTheParentWindowOrElseTheParentProcess()
    {
        Assert.Equal("2001", All(Run(Frames("{'action':'get_topology'}"), World, "x", "--parent-window=2001"), "hwnd"));
        Assert.Equal("1001,1002,1003", All(Native("{'action':'get_topology'}"), "hwnd"));
        var world = Path.GetTempFileName();
        File.WriteAllText(world, File.ReadAllText(Path.Combine(Root, World)).Replace("self 1000", "self 3000"));
        Has(Run(Frames("{'action':'ping'}"), world, "x"), "'browserScoped':true,'browserFound':false");
    }
}
