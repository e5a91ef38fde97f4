// Stands in for the shell's URL opening that Mono lacks: runs the built Obmeza.exe's own Cloud.SignInAsync on .NET.
using System.Reflection;
using System.Runtime.CompilerServices;

var here = Path.GetDirectoryName(Source())!;
var exe = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(here, "../../bin/Debug/net48/Obmeza.exe"));
// .NET opens the sign-in URL with xdg-open from PATH: the browser stand-in beside this folder.
Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(here, "../bin")) + ":" + Environment.GetEnvironmentVariable("PATH"));
// .NET gives an empty LocalApplicationData while the folder is missing; Mono, the tray app's runtime, doesn't.
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
var obmeza = Assembly.LoadFrom(exe);
try
{
    await (Task)obmeza.GetType("Obmeza.Cloud")!.GetMethod("SignInAsync")!.Invoke(null, [CancellationToken.None])!;
    var session = obmeza.GetType("Obmeza.Session")!.GetProperty("Current")!.GetValue(null)!;
    Console.WriteLine("Signed in as " + session.GetType().GetField("Email")!.GetValue(session));
}
catch (Exception e)
{
    Console.WriteLine("Sign-in didn't work: " + e.Message);
    return 1;
}
return 0;

static string Source([CallerFilePath] string path = "") => path;
