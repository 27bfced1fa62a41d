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
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount ntAccount = everyone.Translate(typeof(NTAccount)) as NTAccount;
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
            bsfsp.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider bcfsp = new BinaryClientFormatterSinkProvider();
            Hashtable ht = new Hashtable();
            ht["portName"] = Guid.NewGuid().ToString();
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount ntAccount = everyone.Translate(typeof(NTAccount)) as NTAccount;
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
