using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Service.Logic;
using MelsaRa.ShutUp10.WinApp.Properties;

namespace MelsaRa.ShutUp10.WinApp.WinSys
{
    /// <summary>
    /// Offers a system restore point before settings are changed; the service creates it, or without
    /// the service, for an administrator, this process does.
    /// </summary>
    public static class SystemRestorePoint
    {
        private static bool _decidedThisSession;

        /// <summary>
        /// Returns true when the caller may go on with its changes. Before a change the user may
        /// create a restore point, go on without one, or cancel; once the user created one or chose
        /// to go on without in this session, with the start parameter NoSRP, or when neither administrator
        /// nor service can create one, nothing is asked.
        /// With showMessageEvenIfNotNeeded (the menu entry) the user is always asked whether to create one.
        /// </summary>
        public static bool AskUserToCreateSystemRestorePoint(bool showMessageEvenIfNotNeeded = false)
        {
            if (!showMessageEvenIfNotNeeded && (AppConfig.StartParameters.NoSRP || _decidedThisSession
                || !(SharedConfig.IsAdministrator || Globals.IsServiceAvailable)))
                return true;

            if (showMessageEvenIfNotNeeded)
            {
                if (MessageBoxEx.Show(Resources.SystemRestorePoint_Msg_Create, Resources.MainWindow_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return false;
            }
            else
            {
                var buttons = new MessageBoxEx.MessageBoxButtonOverride
                {
                    Button2 = Resources.SystemRestorePoint_Msg_Button_Launch,
                    Button3 = Resources.SystemRestorePoint_Msg_Button_Continue,
                    Button4 = Resources.SystemRestorePoint_Msg_Button_Abort,
                    DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                    CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4
                };
                MessageBoxResult answer = MessageBoxEx.Show(Resources.SystemRestorePoint_Msg_Create, Resources.MainWindow_Title, buttons, MessageBoxImage.Question).Result;
                if (answer == MessageBoxResult.No)
                {
                    _decidedThisSession = true;
                    return true;
                }
                if (answer != MessageBoxResult.Yes)
                    return false;
            }

            if (Create())
            {
                _decidedThisSession = true;
                return true;
            }

            MessageBoxEx.Show(Resources.SystemRestorePoint_Msg_ErrorWhileCreating, Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Starts the service's restore-point job and polls it to its end, or without the service creates
        /// the point in this process; the window keeps responding meanwhile.
        /// </summary>
        private static bool Create()
        {
            string description = Resources.SystemRestorePoint_Description;
            Func<bool> create = Globals.IsServiceAvailable
                ? () => GlobalServiceManager.CreateSystemRestorePoint(description) == true
                : () => SystemRestorePointCreator.Create(description);
            using (new WaitCursor())
            {
                var job = Task.Run(create);
                var frame = new DispatcherFrame();
                job.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
                return job.Status == TaskStatus.RanToCompletion && job.Result;
            }
        }
    }
}
