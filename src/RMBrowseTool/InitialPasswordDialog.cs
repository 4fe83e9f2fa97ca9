namespace RMBrowseTool
{
    /// <summary>
    /// Asks for the first password of a device that is not initialized yet. It is the login
    /// dialog with its own title; the login dialog that follows confirms the password.
    /// </summary>
    public class InitialPasswordDialog : LoginDialog
    {
        public InitialPasswordDialog(string host, string ip)
            : base(host, ip)
        {
            Text = "Initial Password";
            Controls["label3"].Text = "New password:";
        }
    }
}
