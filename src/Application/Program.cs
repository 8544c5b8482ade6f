/*
 * Starts the monitor wall client: reads settings from the command line, applies the requested
 * culture, fills the log4net context properties, configures logging, logs the settings in use,
 * then runs the main window until it closes. Problems from argument parsing and culture lookup are
 * gathered into one string and logged only once logging has been configured.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI;
using log4net;
using log4net.Config;

namespace Ixdalin.Vms.Client.MonitorWallControl.Application
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string errorMessage = string.Empty;
            Configuration config = new Configuration();
            // Parse problems are not fatal here; they are collected in errorMessage and logged
            // later, after log4net has been configured.
            config.ReadFromCommandLine(args, out errorMessage);

            string language = config.Language;
            // Culture is set before any logging or UI is created, so formatted output and
            // resources on this thread follow the requested language; an empty setting or a name
            // the system does not know keeps the system culture, and the latter is logged below.
            if(!string.IsNullOrEmpty(language))
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(language);
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language);
                }
                catch (CultureNotFoundException ex)
                {
                    // Appended rather than assigned, so a parse message collected above is kept as
                    // well.
                    errorMessage += ex.Message;
                }
            }

            int instanceNumber = config.GetInstanceNumber();

            //set context names for log file
            log4net.GlobalContext.Properties[@"CommonAppData"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // These properties are set before XmlConfigurator.Configure so that patterns in the
            // log4net configuration that refer to them are resolved when the appenders start.
            log4net.GlobalContext.Properties[@"pid"] = Process.GetCurrentProcess().Id;
            log4net.GlobalContext.Properties[@"Decoder_IpAdr"] = config.GetIpAddress();
            log4net.GlobalContext.Properties[@"VideoMonitorNo"] = config.VideoMonitorNumber.ToString();
            log4net.GlobalContext.Properties[@"InstanceNo"] = instanceNumber.ToString();

            // Configure without arguments reads the log4net settings from the application
            // configuration file.
            XmlConfigurator.Configure();
            ILog logger = LogManager.GetLogger(typeof(Program));
           
            logger.InfoFormat("**********************************************************************************************");
            logger.InfoFormat("Application (instance number '{0}') started with {1} arguments:",
                config.GetInstanceNumber(), args.Length);
            logger.InfoFormat("   Decoder IP address: '{0}'", config.GetIpAddress());
            logger.InfoFormat("   Maximum channel count: '{0}'", config.MaxChannelCount);
            logger.InfoFormat("   Video monitor number: '{0}'", config.VideoMonitorNumber);
            logger.InfoFormat("   Show thumbnails: '{0}'", config.ShowThumbnails);
            logger.InfoFormat("**********************************************************************************************");

            // Logged after the settings banner, so a culture or parse problem appears next to the
            // values actually used.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                logger.Info(errorMessage);
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            MonitorWallUI screen = new MonitorWallUI();
            // Startup runs before Run, so the form already holds these settings when its message
            // loop starts.
            screen.Startup(config.ConnectionString, config.MaxChannelCount, 
                config.VideoMonitorNumber, config.ShowThumbnails, instanceNumber);

            // Run blocks until the main window closes; only then is the configuration disposed.
            System.Windows.Forms.Application.Run(screen);
            
            config.Dispose();
        }
    }
}
