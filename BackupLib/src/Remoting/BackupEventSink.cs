/*
 * Relays a backup task's OnFile, OnStart and OnStop events to local subscribers: the constructor
 * subscribes to the given IBackupTask, each handler re-raises its event with the original sender,
 * and Dispose removes those subscriptions.
 */
using System;

namespace BackupLib.Remoting
{
    [Serializable]
    public class BackupEventSink : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Kept so Dispose can unsubscribe from the same object the constructor subscribed to.
        /// </summary>
        private IBackupTask RemoteObject;

        public event EventHandler<BackupFileEventArgs> OnFile;

        public event EventHandler<BackupEventArgs> OnStart;

        public event EventHandler<BackupFinishedEventArgs> OnStop;

        public BackupEventSink(IBackupTask remoteObject)
        {
            RemoteObject = remoteObject;
            remoteObject.OnFile += new EventHandler<BackupFileEventArgs>(RemoteOnFile);
            remoteObject.OnStart += new EventHandler<BackupEventArgs>(RemoteOnStart);
            remoteObject.OnStop += new EventHandler<BackupFinishedEventArgs>(RemoteOnStop);
        }

        public void RemoteOnFile(object sender, BackupFileEventArgs e)
        {
            if (OnFile != null) OnFile(sender, e);
        }

        public void RemoteOnStart(object sender, BackupEventArgs e)
        {
            if (OnStart != null) OnStart(sender, e);
        }

        public void RemoteOnStop(object sender, BackupFinishedEventArgs e)
        {
            if (OnStop != null) OnStop(sender, e);
        }

        /// <summary>
        /// Returning null gives this remoting object a lease that never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Until this runs, the task holds this sink through its handlers and keeps forwarding
        /// events to it.
        /// </summary>
        public void Dispose()
        {
            RemoteObject.OnFile -= RemoteOnFile;
            RemoteObject.OnStart -= RemoteOnStart;
            RemoteObject.OnStop -= RemoteOnStop;
        }
    }
}
