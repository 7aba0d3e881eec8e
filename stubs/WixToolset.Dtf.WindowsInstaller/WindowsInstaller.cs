// Stand-in for the part of the installer's DTF library that the custom actions call: the session
// that Windows Installer hands to a custom action, its data, and the action's result.
using System;

namespace WixToolset.Dtf.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure,
        NotExecuted
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public sealed class CustomActionData
    {
        private readonly string data;

        public CustomActionData(string data)
        {
            this.data = data;
        }

        public override string ToString()
        {
            return data;
        }
    }

    public class Session
    {
        public Session(string customActionData)
        {
            CustomActionData = new CustomActionData(customActionData);
        }

        public CustomActionData CustomActionData { get; }

        // The installer writes these lines to its log; here they go to standard output.
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}
