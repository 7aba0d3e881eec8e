// Stand-in for Windows Installer, the host: it calls the [CustomAction] method named by the first
// argument with a Session holding the second as its CustomActionData, as the installer does.
using System;
using System.Reflection;
using WeldaRel;
using WixToolset.Dtf.WindowsInstaller;

MethodInfo action = typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
{
    Console.Error.WriteLine("No custom action " + args[0]);
    return 2;
}
var result = (ActionResult)action.Invoke(null, new object[] { new Session(args.Length > 1 ? args[1] : string.Empty) });
Console.WriteLine("ActionResult: " + result);
return result == ActionResult.Success ? 0 : 1;
