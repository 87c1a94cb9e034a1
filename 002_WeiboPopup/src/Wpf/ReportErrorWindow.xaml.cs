/*
 * Shows an exception's text in a form where the user can add contact details and a description,
 * then emails all of it as a feedback report. The send is asynchronous, and the send button stays
 * disabled while a send is pending. Closing this window does not return to the app: it cancels the
 * close and shuts down the whole application.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace WeiboPopup.Wpf
{
    public partial class ReportErrorWindow : Window
    {
        public ReportErrorWindow()
        {
            InitializeComponent();
            InitializeEvent();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the controls and their handlers exist before
        /// the error box is filled with the exception's full ToString output (type, message and
        /// stack trace).
        /// </summary>
        public ReportErrorWindow(Exception e) : this()
        {
            ErrorInfoTextBox.Text = e.ToString();
        }

        private void InitializeEvent()
        {
            SendButton.Click += SendButtonOnClick;
            CloseButton.Click += (sender, args) => Close();
            // The close is cancelled and the application is shut down instead. Closing through
            // CloseButton or the window frame therefore ends the process.
            Closing += (sender, args) =>
                                    {
                                     args.Cancel = true;
                                  Application.Current.Shutdown();
                                    };
        }

        /// <summary>
        /// Builds the mail body from the system line, contact info, description and error text, and
        /// puts the executing assembly's version in the subject. It then queues the send without
        /// blocking the UI thread.
        /// </summary>
        private void SendButtonOnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            MailMessage mail = new MailMessage
                               {
                                   Body =
                                    string.Format("{0}\r\n启动次数：{1}\r\n联系方式：{2}\r\n情形描述：{3}\r\n*******App Log*******\r\n{4}",
                                                  GetSystemInformationString(),
                                                  "App.Settings.StartUpTimes",
                                                  ContactInfoTextBox.Text,
                                                  ConditionDescribeTextBox.Text,
                                                  ErrorInfoTextBox.Text),
                                   From =
                                    new MailAddress("sender@feedback.example",
                                                    string.Format("{0}({1})", Environment.UserName,
                                                                  ContactInfoTextBox.Text)),
                                   Subject =
                                    string.Format("新博速读V{0}反馈",
                                                  Assembly.GetExecutingAssembly().GetName().Version)
                               };
            mail.To.Add("support@feedback.example");
            SmtpClient smtp = new SmtpClient
                              {
                                  Host = "smtp.feedback.example",
                                  UseDefaultCredentials = false,
                                  Credentials = new NetworkCredential(Classes.Settings.GetData("SmtpUser", "SMTP_USER"), Classes.Settings.GetData("SmtpPassword", "SMTP_PASSWORD")),
                                  EnableSsl = true,
                                  DeliveryMethod = SmtpDeliveryMethod.Network,
                                  Timeout = 6000
                              };
            // On failure the error is shown and the button is re-enabled so the user can retry. On
            // success the button stays disabled, which prevents a duplicate report.
            smtp.SendCompleted +=
             (o, ev) =>
             {
                 if (ev.Error == null)
                     MessageBox.Show("异常信息发送成功，谢谢你的反馈，您的支持是我继续努力的动力");
                 else
                 {
                     MessageBox.Show(ev.Error.ToString());
                     SendButton.IsEnabled = true;
                 }
             };
            smtp.SendAsync(mail, null);
            // Disabled right after the send is queued, so a second click cannot start another send
            // while this one is pending.
            SendButton.IsEnabled = false;
        }

        /// <summary>
        /// Produces text such as "系统:&lt;ProductName&gt; 64Bit &lt;OS version&gt;". The
        /// ProgramFiles(x86) variable exists only on 64-bit Windows, so its presence selects
        /// "64Bit".
        /// </summary>
        public string GetSystemInformationString()
        {
            RegistryKey productNameKey =
             Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // If the registry key is missing, the product name is empty. If the value is missing,
            // GetValue returns null, which formats as empty text.
            var productName = productNameKey == null ? string.Empty : productNameKey.GetValue("ProductName");
            var systemBits = Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null ? "64Bit" : "32Bit";
            var os = Environment.OSVersion.Version;
            return string.Format("系统:{0} {1} {2}", productName, systemBits, os);
        }
    }
}
