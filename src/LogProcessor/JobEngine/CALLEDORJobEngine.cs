/*
 * Schedules and runs offline-batch jobs named in an XML schedule or added through CALLEDORJobInfo.
 * Start reads each Job element, resolves its method by reflection in the engine's assembly and
 * arms a one-shot timer for each job. Each CALLEDORJob fires, asks the engine to Run it, then
 * rearms itself for the next run. The engine's job list is shared by Add, Start and Stop and is
 * guarded by locking on the list itself. A job's m_running lock keeps its runs from overlapping
 * and makes Stop wait for a run in progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.Utilities.DB;
using log4net;

namespace AlmeZo.CALLEDOR.LogProcessor.JobEngine
{
    /// <summary>
    /// Runs the scheduled offline-batch jobs: those of the schedule file (JobSchedule.xml, Job elements with
    /// Name, Method "Namespace::Class.Method", StartTime HH:mm[:ss] and IntervalMinutes or IntervalDays) and
    /// those added through JobInfo. A job's class is created by reflection on the given assembly; the job
    /// classes have their connection pool already (SetConnectionPool), or get it as a job argument.
    /// </summary>
    public class CALLEDORJobEngine
    {
        public static readonly string ScheduleJobSetting = "JobSchedule.xml";

        private readonly string m_scheduleFile;
        private readonly Assembly m_assembly;
        private readonly ILog m_logger;
        private readonly List<CALLEDORJob> m_jobs = new List<CALLEDORJob>();

        public CALLEDORJobEngine(string scheduleJobSetting, TmConnectionPool connPool, Assembly assembly, ILog logger)
        {
            m_scheduleFile = scheduleJobSetting;
            m_assembly = assembly;
            m_logger = logger;
            JobInfo = new CALLEDORJobInfo(this);
        }

        public CALLEDORJobInfo JobInfo { get; private set; }

        /// <summary>Schedules every job of the schedule file.</summary>
        public void Start()
        {
            XmlDocument schedule = new XmlDocument();
            schedule.Load(m_scheduleFile);
            foreach (XmlElement job in schedule.SelectNodes("/JobSchedule/Job"))
            {
                try
                {
                    // IntervalMinutes wins when both attributes are present; with neither,
                    // double.Parse throws and the catch below logs and skips only this job.
                    TimeSpan interval = job.HasAttribute("IntervalMinutes")
                        ? TimeSpan.FromMinutes(double.Parse(job.GetAttribute("IntervalMinutes"), CultureInfo.InvariantCulture))
                        : TimeSpan.FromDays(double.Parse(job.GetAttribute("IntervalDays"), CultureInfo.InvariantCulture));
                    Add(job.GetAttribute("StartTime"), interval, job.GetAttribute("Name"), job.GetAttribute("Method"), new object[0]).ScheduleRun();
                }
                catch (Exception e)
                {
                    m_logger.Error("Unable to schedule job " + job.OuterXml, e);
                }
            }
            m_logger.InfoFormat("Job engine started with {0} jobs", m_jobs.Count);
        }

        /// <summary>Stops every job and waits for the running ones.</summary>
        public void Stop()
        {
            List<CALLEDORJob> jobs;
            // The copy is taken under the lock so that each job's Stop, which may wait for a
            // running job, is called without holding the list lock.
            lock (m_jobs) jobs = new List<CALLEDORJob>(m_jobs);
            foreach (CALLEDORJob job in jobs) job.Stop();
            m_logger.Info("Job engine stopped");
        }

        internal CALLEDORJob Add(string startTime, TimeSpan interval, string name, string methodSpec, object[] args)
        {
            // ParseTime and Resolve run before the job exists, so a bad start time or method spec
            // throws here and nothing is added; the argument count selects the method overload.
            CALLEDORJob job = new CALLEDORJob(this, name, ParseTime(startTime), interval, Resolve(methodSpec, args.Length), args);
            lock (m_jobs) m_jobs.Add(job);
            return job;
        }

        /// <summary>"Namespace::Class.Method" → that class's method (the public one of that many parameters) in the engine's assembly.</summary>
        private MethodInfo Resolve(string methodSpec, int parameterCount)
        {
            // "Jobs.Batch::Cleaner.Run" splits into "Jobs.Batch" and "Cleaner.Run", which gives
            // type Jobs.Batch.Cleaner and method Run.
            string[] parts = methodSpec.Split(new[] { "::" }, StringSplitOptions.None);
            int dot = parts[1].LastIndexOf('.');
            string typeName = parts[0] + "." + parts[1].Substring(0, dot);
            Type type = m_assembly.GetType(typeName, true);
            string name = parts[1].Substring(dot + 1);
            // Static, instance, public and non-public methods all qualify, but public ones sort
            // first, so among same-name methods with this parameter count a public one wins.
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == name && m.GetParameters().Length == parameterCount).OrderBy(m => m.IsPublic ? 0 : 1).FirstOrDefault();
            if (method == null) throw new MissingMethodException(typeName, name);
            return method;
        }

        private static TimeSpan ParseTime(string startTime)
        {
            // A missing or empty StartTime means midnight; otherwise the text must match one of
            // these formats, such as "7:05", "07:05" or "07:05:30", or ParseExact throws
            // FormatException.
            return string.IsNullOrEmpty(startTime) ? TimeSpan.Zero
                : TimeSpan.ParseExact(startTime, new[] { @"hh\:mm", @"hh\:mm\:ss", @"h\:mm" }, CultureInfo.InvariantCulture);
        }

        /// <summary>Runs a job now, unless the log queues are over the offline-batch throttle limit.</summary>
        internal void Run(CALLEDORJob job)
        {
            // The throttle is checked on every firing. A skipped run is not retried early; the job
            // waits for its next scheduled time.
            if (!new Throttle().CanGoOnOfflineBatch())
            {
                m_logger.WarnFormat("Job {0} skipped: too many logs waiting in the queues", job.Name);
                return;
            }
            try
            {
                m_logger.InfoFormat("Job {0} starts", job.Name);
                // Static methods get a null target. For an instance method, a fresh instance is
                // created on every run, and passing true lets a non-public parameterless
                // constructor be used.
                object target = job.Method.IsStatic ? null : Activator.CreateInstance(job.Method.DeclaringType, true);
                object result = job.Method.Invoke(target, job.Arguments);
                m_logger.InfoFormat("Job {0} ends: {1}", job.Name, result);
            }
            catch (Exception e)
            {
                // Invoke wraps the job's own exception in TargetInvocationException, so the inner
                // one is logged. No exception leaves Run, so the caller can still rearm the timer.
                m_logger.Error("Job " + job.Name + " failed", e is TargetInvocationException ? e.InnerException : e);
            }
        }
    }

    public class CALLEDORJobInfo
    {
        private readonly CALLEDORJobEngine m_engine;

        internal CALLEDORJobInfo(CALLEDORJobEngine engine)
        {
            m_engine = engine;
        }

        /// <summary>A job that runs methodSpec with methodArgs at startTime (HH:mm) every repeatIntervalInDays days.</summary>
        public CALLEDORJob RepeatAt(string startTime, int repeatIntervalInDays, string jobName, string methodSpec, params object[] methodArgs)
        {
            // The day count becomes the interval, and the length of methodArgs selects the
            // overload. The job comes back unscheduled, so the caller must call ScheduleRun for it
            // to run.
            return m_engine.Add(startTime, TimeSpan.FromDays(repeatIntervalInDays), jobName, methodSpec, methodArgs);
        }
    }

    /// <summary>A scheduled job: runs at its start time of day, then every interval; never twice at once.</summary>
    public class CALLEDORJob
    {
        private readonly CALLEDORJobEngine m_engine;
        private readonly TimeSpan m_startTime;
        private readonly TimeSpan m_interval;
        /// <summary>
        /// Held for the whole of a run and while scheduling or stopping; Fire only tries to take
        /// it.
        /// </summary>
        private readonly object m_running = new object();
        private Timer m_timer;
        private bool m_stopped;

        internal CALLEDORJob(CALLEDORJobEngine engine, string name, TimeSpan startTime, TimeSpan interval, MethodInfo method, object[] args)
        {
            m_engine = engine;
            Name = name;
            m_startTime = startTime;
            m_interval = interval;
            Method = method;
            Arguments = args;
        }

        public string Name { get; private set; }
        internal MethodInfo Method { get; private set; }
        internal object[] Arguments { get; private set; }

        /// <summary>The first run after now: today's start time plus whole intervals.</summary>
        public DateTime NextRun(DateTime now)
        {
            DateTime next = now.Date + m_startTime;
            // Start 02:00 with a 60-minute interval at 10:30: 8.5 h past the start is 8 whole
            // intervals, plus one gives 11:00; a 1-day interval gives 02:00 tomorrow. A now that
            // falls exactly on a run time moves on to the next one.
            if (next <= now) next = next.AddTicks(((now - next).Ticks / m_interval.Ticks + 1) * m_interval.Ticks);
            return next;
        }

        public void ScheduleRun()
        {
            lock (m_running)
            {
                if (m_stopped) return;
                // With an infinite period the timer fires only once; it is created on the first
                // call and rearmed through Change after that.
                TimeSpan due = NextRun(DateTime.Now) - DateTime.Now;
                if (m_timer == null) m_timer = new Timer(_ => Fire(), null, due, Timeout.InfiniteTimeSpan);
                else m_timer.Change(due, Timeout.InfiniteTimeSpan);
            }
        }

        private void Fire()
        {
            // If the lock is already held, this firing returns at once and does not rearm the
            // timer.
            if (!Monitor.TryEnter(m_running)) return;
            try
            {
                if (!m_stopped) m_engine.Run(this);
            }
            finally
            {
                Monitor.Exit(m_running);
            }
            // Rearming happens after the lock is released, and ScheduleRun does nothing once
            // m_stopped is set.
            ScheduleRun();
        }

        internal void Stop()
        {
            lock (m_running)
            {
                // Because the lock is taken first, Stop waits for a run in progress to end;
                // m_stopped then blocks both later runs and rearming.
                m_stopped = true;
                if (m_timer != null) m_timer.Dispose();
            }
        }
    }
}
