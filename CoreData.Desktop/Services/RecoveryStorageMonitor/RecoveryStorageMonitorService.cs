/*
 * Watches free space on the recovery drive and warns the user with tray balloons when it falls
 * below the configured threshold. StartInternal subscribes to the size watcher and starts it. Each
 * reported value is turned into megabytes and compared with the threshold. The ThresholdExceeded
 * setter shows a warning or back-to-normal balloon only when the state flips, and StopInternal
 * unsubscribes and stops the watcher.
 */
using CoreData.Common.Config;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreData.Desktop.Services.RecoveryStorageMonitor
{
    public class RecoveryStorageMonitorService : BaseService, IRecoveryStorageMonitorService
    {
        #region Constructors

        public RecoveryStorageMonitorService(IAppActivityToken appActivityToken, IStorageSizeWatcher storageSizeWatcher, IConfiguration configuration, IBubbleProvider bubbleProvider)
            : base("Recovery storage monitor service")
        {
            _appActivityToken = appActivityToken;
            _storageSizeWatcher = storageSizeWatcher;
            _configuration = configuration;
            _bubbleProvider = bubbleProvider;

            // Both balloons are built once and reused on every state change.
            _warningBalloon = new Balloon("Local recovery storage", @"Not enough storage left on your computer. Recovery Store will not be able to save backups.",
                ToolTipIcon.Warning, null, 10000);
            _normalBalloon = new Balloon("Local recovery storage", "Recovery Store storage capacity back to normal.", ToolTipIcon.Info, null, 10000);
        }

        #endregion

        #region IService Members

        protected override Task<bool> StartInternal()
        {
            // Because of this reset, a restart after a warning shows the back-to-normal balloon; a
            // first start shows nothing, since the field is already false.
            ThresholdExceeded = false;
            _storageSizeWatcher.FreeSizeChanged += StorageSizeChanged;
            return _storageSizeWatcher.Start();
        }

        private void StorageSizeChanged(object sender, long freeSpace)
        {
            // Once the app is shutting down, the handler blocks on Stop from inside the watcher
            // callback and ignores the reported size.
            if (_appActivityToken.Token.IsCancellationRequested)
            {
                Stop().Wait();
                return;
            }
            // Shifting by 20 gives whole megabytes, rounded down: 5,767,168 bytes becomes 5.
            var freeSpaceMB = freeSpace >> 20;
            // Equal values count as not exceeded: with a threshold of 500, exactly 500 MB free is
            // normal.
            ThresholdExceeded = _configuration.RecoveryStorageCapacityThreshold > freeSpaceMB;
        }

        protected override async Task<bool> StopInternal()
        {
            await base.StopInternal();
            _storageSizeWatcher.FreeSizeChanged -= StorageSizeChanged;
            return _storageSizeWatcher.Stop();
        }

        #endregion
        public bool ThresholdExceeded
        {
            get { return _thresholdExceeded; }
            private set
            {
                if (_thresholdExceeded != value)
                {
                    // The balloon appears only on a transition, so repeated readings on the same
                    // side of the threshold stay silent.
                    var bubble = value ? _warningBalloon : _normalBalloon;
                    _bubbleProvider.ShowBalloonTip(bubble);
                    _thresholdExceeded = value;
                }
            }
        }

        #region Private variables

        private readonly IAppActivityToken _appActivityToken;
        private readonly IStorageSizeWatcher _storageSizeWatcher;
        private readonly IConfiguration _configuration;
        private readonly IBubbleProvider _bubbleProvider;
        private readonly Balloon _warningBalloon;
        private readonly Balloon _normalBalloon;
        private bool _thresholdExceeded;

        #endregion
    }
}
