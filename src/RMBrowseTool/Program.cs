/*
 * Lets only one copy of the tool run at a time, even across user sessions. Main sets up a named
 * global mutex that any account may open and tries to take it without waiting. If another process
 * holds it, Main returns at once. Otherwise it runs MainForm around one BrowseManager, then
 * releases the mutex and disposes the manager when the form's message loop ends.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace RMBrowseTool
{
    static class Program
    {
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide namespace, so instances in
        /// different Windows sessions see the same mutex.
        /// </summary>
        private const String MutexName = @"Global\Ralleria/RMBrowser";
        private static BrowseManager m_manager = null;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (Mutex mutex = new Mutex(false, MutexName))
            {
                // WorldSid is the Everyone group; full control lets another user's instance open
                // this mutex instead of failing on access.
                var allowEveryoneRule =
                    new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                        MutexRights.FullControl, AccessControlType.Allow);
                var securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(allowEveryoneRule);
                try
                {
                    mutex.SetAccessControl(securitySettings);
                }
                catch (PlatformNotSupportedException)
                {
                    // This platform has no mutex access control; the start goes on with the
                    // mutex as it is.
                }

                bool hasHandle = false;
                try
                {
                    try
                    {
                        // A timeout of 0 makes this a non-blocking test: true only if this process
                        // now owns the mutex.
                        hasHandle = mutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // AbandonedMutexException means the previous owner exited without
                        // releasing; the wait still grants ownership, so this instance carries on.
                        hasHandle = true;
                    }

                    if (hasHandle == false)
                    {
                        return;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    m_manager = new BrowseManager();
                    Application.Run(new MainForm(m_manager));
                }
                finally
                {
                    // ReleaseMutex throws if the caller does not own the mutex, so it runs only
                    // when WaitOne succeeded.
                    if (hasHandle == true)
                    {
                        mutex.ReleaseMutex();
                    }
                    // m_manager is still null when a second instance returned early.
                    m_manager?.Dispose();
                }
            }
        }
    }
}
