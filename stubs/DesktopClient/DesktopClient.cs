// Stand-in for the desktop client program that 006 ObnevioClientAutomation drives. The real client
// registers an automation object in the Running Object Table, and COM hands it to the library as
// Interop.ILFClientAutomation (IDispatch, DISPID 1: object ExecuteAutomationCommand(string, ref object)).
// Neither COM nor the client can be had here, so RealProxy gives an object of that interface, and
// every call on it is answered below. The client keeps its automation locked until a valid
// activation key unlocks it, and no activation key is available here: every command, with a key
// or without, gets the client's error reply for a missing licence activation (the error code
// followed by message lines).
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Obnevio.Stubs.DesktopClient
{
    public class DesktopClient : RealProxy
    {
        // Code and message of the client's error table for a licence without the activation.
        public const int LicenseLacksActivation = 0x23db;
        public const string LicenseLacksActivationMessage = "License lacks feature activation required for the requested operation.";

        public DesktopClient()
            : base(Type.GetType("Obnevio.ClientAutomation.Interop.ILFClientAutomation, ObnevioClientAutomation", true))
        {
        }

        /// <summary>The automation object, as the Running Object Table would give it.</summary>
        public object AutomationObject
        {
            get { return GetTransparentProxy(); }
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            object[] reply = { LicenseLacksActivation, LicenseLacksActivationMessage };
            return new ReturnMessage(reply, call.Args, call.ArgCount, call.LogicalCallContext, call);
        }
    }
}
