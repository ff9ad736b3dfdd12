/*
 * Entry point of the desktop application. It sets up Windows Forms, initializes the runtime, hooks
 * global exception logging and builds the container from the listed modules, with the desktop
 * Module last. It then runs the main form on the STA thread until that form closes.
 */
using CoreData.Common.SystemInformation;
using CoreData.Desktop.Engine;
using CoreData.Desktop.Engine.FileSystem;
using CoreData.Engine.CDDS;
using CoreData.Rest;
using DryIoc;
using CD = CoreData.Common;
using CS = CoreData.Common.Settings;
using System;
using System.Threading;
using System.Windows.Forms;

namespace CoreData.Desktop
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Runtime.Initialize(typeof(Module).Assembly, true);

            // The handlers are attached before the container is built, so faults thrown during
            // registration or main-form creation are logged too. Both handlers only log and do not
            // prevent termination.
            AppDomain.CurrentDomain.UnhandledException += DomainException;
            Application.ThreadException += AppThreadException;

            Runtime.IoC.Initialize(new CD.IDependencyModule[]
            {
                new CD.Module(),
                new CS.Module(),
                new CoreData.Rest.Module(),
                new CoreData.Desktop.Engine.Module(),
                new CoreData.Desktop.Engine.FileSystem.Module(),
                new CoreData.Engine.CDDS.Module(),
                new Module()
            });

            Application.Run(Runtime.IoC.Get<CoreData.Desktop.Forms.CoredataForm>());
        }

        private static void AppThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Runtime.Log.Fatal("App thread exception", e.Exception);
        }

        private static void DomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case the as-cast passes null and
            // only the message text is logged.
            Runtime.Log.Fatal($"Domain exception. CLR is terminating: {e.IsTerminating}", e.ExceptionObject as Exception);
        }
    }
}
