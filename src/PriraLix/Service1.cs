/*
 * Runs as a Windows service that repeatedly processes a request queue through a
 * ProcessorInterface. On start it reads settings from a config file next to the executable, logs
 * them, and runs the first cycle. Each cycle reloads settings, awaits queue processing, appends
 * the returned lines to ServiceLog.txt, and arms a one-shot timer whose callback starts the next
 * cycle. Lines passed with log set to true are always written; other single lines are written only
 * when the Logging setting is "On". Any exception in a cycle is handed to WriteToFile and then
 * stops the service.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;
using SageInterface;
using System.Collections.Generic;

namespace PriraLix
{
    public class Service1 : ServiceBase
    {
        private string _URL;
        private string _Token;
        private string _Username;
        private string _Password;
        private string _Location;
        private int _PollingPeriod;
        private string _Version;
        private string _Logging;
        private Timer _scheduler;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// One processor instance is shared by every cycle and is re-initialised each time settings
        /// load.
        /// </summary>
        private ProcessorInterface _sageInterface = new ProcessorInterface();
        /// <summary>
        /// Both WriteToFile overloads append to this file, opening and closing it on every call.
        /// </summary>
        private string _logpath = AppDomain.CurrentDomain.BaseDirectory + "\\ServiceLog.txt";

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            WriteToFile("Service is started at " + DateTime.Now.ToString(), false);
            LoadSettings();
            OutputSettingsToLog();
            ScheduleService();
        }

        protected override void OnStop()
        {
            WriteToFile("Service is stopped at " + DateTime.Now.ToString(), false);
            // The null-conditional covers a stop before the first cycle has created a timer.
            _scheduler?.Dispose();
        }

        protected void LoadSettings()
        {
            _URL = ReadAppSettings("URL");
            _Token = ReadAppSettings("Token");
            _Username = ReadAppSettings("Username");
            _Password = ReadAppSettings("Password");
            _Location = ReadAppSettings("Location");
            // A missing key reaches TryParse as an empty string, so a missing or non-numeric
            // PollingPeriod becomes one minute.
            if (!int.TryParse(ReadAppSettings("PollingPeriod"), out _PollingPeriod))
            {
                _PollingPeriod = 1;
            }
            _Version = ReadAppSettings("Version");
            _Logging = ReadAppSettings("Logging");
            // Because settings are re-read before every cycle, config edits take effect on the
            // next poll without a restart.
            _sageInterface.Initialise(_Version, _URL, _Token, _Username, _Password, _Location);
        }

        protected void OutputSettingsToLog()
        {
        const bool log = true;
            WriteToFile("URL = " + _URL, log);
            // A non-empty token is replaced by a fixed mask, and an empty token is logged as
            // nothing.
            WriteToFile("Token = " + (string.IsNullOrEmpty(_Token) ? string.Empty : "********"), log);
            WriteToFile("Username = " + _Username, log);
            WriteToFile("Location = " + _Location, log);
            WriteToFile(String.Format("PollingPeriod = {0}", _PollingPeriod), log);
            WriteToFile("Version = " + _Version, log);
            WriteToFile("Logging = " + _Logging, log);

        }

        /// <summary>
        /// The timer is armed only after processing completes, and its period is infinite, so two
        /// cycles never run at once.
        /// </summary>
        public async void ScheduleService()
        {
            try
            {
                LoadSettings();
                var logging = await _sageInterface.LoadAndProcessRequestQueueAsync();
                WriteToFile(logging);
                DateTime scheduledTime = DateTime.MinValue;
                _scheduler = new Timer(new TimerCallback(SchedulerCallback));
                scheduledTime = DateTime.Now.AddMinutes(_PollingPeriod);
                if (DateTime.Now > scheduledTime)
                {
                    scheduledTime = scheduledTime.AddMinutes(_PollingPeriod);
                }

                TimeSpan timeSpan = scheduledTime.Subtract(DateTime.Now);
                // For example, with PollingPeriod 5 the due time is about 300000 ms; the
                // conversion throws if the span is outside the Int32 range.
                int dueTime = Convert.ToInt32(timeSpan.TotalMilliseconds);
                _scheduler.Change(dueTime, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                WriteToFile("LanreLor Service Error on: {0} " + ex.Message + ex.StackTrace, false);
                // Stopping the service here also ends polling, since no timer is re-armed after a
                // failure.
                Stop();
            }
        }

        /// <summary>
        /// In DAILY mode, a ScheduledTime such as "02:00" parses to today at 02:00, and at 03:00 it
        /// moves to tomorrow, giving a due time of about 23 hours.
        /// </summary>
        public void ScheduleServiceFull()
        {
            try
            {
                _scheduler = new Timer(new TimerCallback(SchedulerCallback));
                string mode = ReadAppSettings("Mode").ToUpper();
                WriteToFile("Simple Service Mode: " + mode + " {0}", false);
                DateTime scheduledTime = DateTime.MinValue;
                // If Mode matches neither branch, scheduledTime stays at MinValue, the due-time
                // conversion overflows, and the catch stops the service.
                if (mode == "DAILY")
                {
                    scheduledTime = DateTime.Parse(ReadAppSettings("ScheduledTime"));
                    if (DateTime.Now > scheduledTime)
                    {
                        scheduledTime = scheduledTime.AddDays(1);
                    }
                }

                if (mode.ToUpper() == "INTERVAL")
                {
                    int intervalMinutes = Convert.ToInt32(ReadAppSettings("IntervalMinutes"));
                    scheduledTime = DateTime.Now.AddMinutes(intervalMinutes);
                    if (DateTime.Now > scheduledTime)
                    {
                        scheduledTime = scheduledTime.AddMinutes(intervalMinutes);
                    }
                }

                TimeSpan timeSpan = scheduledTime.Subtract(DateTime.Now);
                int dueTime = Convert.ToInt32(timeSpan.TotalMilliseconds);
                _scheduler.Change(dueTime, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                WriteToFile("Simple Service Error on: {0} " + ex.Message + ex.StackTrace, false);
                Stop();
            }
        }

        /// <summary>
        /// This runs on a thread-pool thread when the one-shot timer fires, and it starts the next
        /// full cycle.
        /// </summary>
        private void SchedulerCallback(object e)
        {
            ScheduleService();
        }

        private void WriteToFile(string text, bool log = false)
        {
            // The check compares exactly against "On", so any other value, or a missing setting,
            // suppresses the line.
            if (_Logging != "On" && !log)
            {
                return;
            }

            using (StreamWriter writer = new StreamWriter(_logpath, true))
            {
                writer.WriteLine(String.Format("{0}", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + " > " + text));
                writer.Close();
            }
        }

        /// <summary>
        /// This overload ignores the Logging setting and stamps every line with the same moment.
        /// </summary>
        private void WriteToFile(List<string> logging)
        {
            using (StreamWriter writer = new StreamWriter(_logpath, true))
            {
                foreach (string l in logging)
                {
                    writer.WriteLine(String.Format("{0}", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + " > " + l));
                }
                writer.Close();
            }
        }

        private System.Configuration.Configuration GetConfiguration()
        {
            // Settings come from this named file in the base directory, not from the executable's
            // own config.
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanreLorService.config");

            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = fullPath }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// A missing key or a ConfigurationErrorsException yields an empty string rather than null,
        /// so callers can call string methods on the result directly.
        /// </summary>
        private string ReadAppSettings(String key)
        {
            string value = string.Empty;

            try
            {
                // Opens configuration file 
                KeyValueConfigurationCollection settings = GetConfiguration().AppSettings.Settings;

                if (settings[key] != null)
                {
                    value = settings[key].Value;
                }
            }
            catch (ConfigurationErrorsException)
            { }

            return value;
        }

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, not during finalisation.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "LanreLor Sage50cloud integration";
        }
    }
}
