/*
 * Builds the program's one log4net logger the first time the class is used. It writes UTF-8 lines
 * to Talvomex.log in the program's base folder and rolls the file over by size.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Talvomex.Log.Log4net
{
    /// <summary>
    /// The program's log: Talvomex.log beside the program, rolled over at 5 MB.
    /// </summary>
    public class Log4Net
    {
        private static readonly Log4Net instance = new Log4Net();

        private Log4Net()
        {
            // Each line holds the date, the thread, the level padded to five characters and then
            // the message.
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            // When the file reaches 5 MB it is rolled over, and at most three older files are kept
            // beside it.
            var appender = new RollingFileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Talvomex.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 3,
                Encoding = Encoding.UTF8,
                Layout = layout
            };
            // ActivateOptions runs after every property is set, so the appender opens the file
            // with these settings.
            appender.ActivateOptions();
            // Attaches the appender to the root of this assembly's log4net repository, so its
            // loggers write to the file.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log4Net).Assembly), appender);
            Logger = LogManager.GetLogger(typeof(Log4Net));
        }

        public static Log4Net GetInstance
        {
            get { return instance; }
        }

        public ILog Logger { get; private set; }
    }
}
