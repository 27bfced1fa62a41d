using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace BackupLib.Remoting
{
    public class IPCHelper
    {
        /// <summary>
        /// Create IPC Server Side here
        /// </summary>
        public static void RegisterServer()
        {
            IDictionary props = new Hashtable();
            props["portName"] = "ServerChannel";
            // The clients' event handlers need the full type filter, so only administrators (and
            // the service's own account) may connect.
            SecurityIdentifier administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            NTAccount ntAccount = administrators.Translate(typeof(NTAccount)) as NTAccount;
            props["authorizedGroup"] = ntAccount.Value;
            BinaryServerFormatterSinkProvider bsfsp = new BinaryServerFormatterSinkProvider();
            bsfsp.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider bcfsp = new BinaryClientFormatterSinkProvider();
            IpcChannel ch = new IpcChannel(props, bcfsp, bsfsp);
            RegisterChannel(ch);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerMethods), "ServerMethods", WellKnownObjectMode.Singleton);
        }

        /// <summary>
        /// Create IPC Client Side here
        /// </summary>
        public static void RegisterClient()
        {
            BinaryServerFormatterSinkProvider bsfsp = new BinaryServerFormatterSinkProvider();
            // The service calls back only with serializable event arguments.
            bsfsp.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
            BinaryClientFormatterSinkProvider bcfsp = new BinaryClientFormatterSinkProvider();
            Hashtable ht = new Hashtable();
            ht["portName"] = Guid.NewGuid().ToString();
            // Only the service, which runs as LocalSystem, calls back (besides this user).
            SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            NTAccount ntAccount = system.Translate(typeof(NTAccount)) as NTAccount;
            ht["authorizedGroup"] = ntAccount.Value;
            IpcChannel ch = new IpcChannel(ht, bcfsp, bsfsp);
            RegisterChannel(ch);
            RemotingConfiguration.RegisterWellKnownClientType(typeof(ServerMethods), "ipc://ServerChannel/ServerMethods");
        }

        /// <summary>
        /// Registers the channel secured where the runtime can secure it (Mono's IpcChannel can't)
        /// </summary>
        private static void RegisterChannel(IpcChannel ch)
        {
            try
            {
                ChannelServices.RegisterChannel(ch, true);
            }
            catch (RemotingException)
            {
                ChannelServices.RegisterChannel(ch, false);
            }
        }        
    }
}
