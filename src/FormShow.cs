/*
 * Shows a login window that checks a license by posting credentials, a processor id and a
 * build-date version string to a web API. The result is recorded in the static Autorized flag and
 * the last answer in content. When the form is shown with a saved login it checks at once and
 * closes on success; otherwise the user enters credentials and presses the button. Other code can
 * use RecheckAsync for a silent check, SendJournalAsync to post an event and re-authorize, and
 * UpdateAsync to download and launch an installer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using MaterialSkin.Controls;

namespace JournalWork
{
    /// <summary>
    /// Окно авторизации: проверка лицензии на сервере, отправка событий и обновление программы.
    /// </summary>
    public class FormShow : Form
    {
        /// <summary>
        /// Base address: "/check" and "/event" are appended to it for the requests below.
        /// </summary>
        public string API;
        public string UPD;
        public string userEmail;
        public string userPass;
        /// <summary>
        /// Build date of the running assembly file, set in the constructor and sent with every
        /// check.
        /// </summary>
        public string version;

        private IContainer components;
        private Label lblEmail;
        private Label lblPass;
        private TextBox eUser;
        private TextBox ePass;
        private Button button3;
        private Label lStatus;

        /// <summary>
        /// Static, so its value can still be read after this form has closed.
        /// </summary>
        public static bool Autorized = false;
        public static readonly Version LocalVersion = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// One client is shared by every request from all instances.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// When false, SendJournalAsync does nothing.
        /// </summary>
        public bool sendReport = true;
        /// <summary>
        /// Last answer parsed by AutorizeAsync. It is replaced on every HTTP 200 reply and can
        /// become null if the body deserializes to null.
        /// </summary>
        public SecurityQuestion content = new SecurityQuestion();

        public bool ServerIsNewer(SecurityQuestion c)
        {
            // A null answer counts as not newer. Otherwise the server's version_name and version
            // are compared with the assembly version and the build-date string.
            return c != null && Services.UpdateVersion.IsNewer(c.version_name, c.version, LocalVersion, version);
        }

        public FormShow()
        {
            InitializeComponent();
            API = "https://license.example/api/userinfo";
            UPD = "https://license.example/versions/";
            userEmail = Properties.Settings.Default.userName;
            userPass = Properties.Settings.Default.userPass;
            DateTime buildTime = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
            // Turns the assembly file's last write time into a yyyy-MM-dd string and stores it in
            // the settings.
            version = buildTime.ToString("yyyy-MM-dd");
            Properties.Settings.Default.version = version;
            Properties.Settings.Default.Save();
            eUser.Text = userEmail;
            ePass.Text = userPass;
            lStatus.Text = "";
            // Authorization starts only after the window is visible, so status text can appear on
            // it.
            Shown += async (s, ev) => await OnShownAsync();
        }

        private async Task OnShownAsync()
        {
            // Checks automatically only when a login was saved; otherwise the form waits for the
            // button.
            if (userEmail.Length > 0)
                await AutorizeAsync();
            if (!Autorized)
                return;
            Close();
        }

        /// <summary>
        /// Runs only if the user confirms. The file name is appended directly to urlDownload and to
        /// PathData, so both have to end with a separator. A failed download shows the error and
        /// leaves the app running. Success starts the installer through the shell and exits the
        /// application.
        /// </summary>
        public async Task UpdateAsync(string urlDownload, string version, string msg)
        {
            if (MaterialMessageBox.Show(new StringBuilder(msg).ToString(), "Обновление программы",
                    MessageBoxButtons.OKCancel, false, FlexibleMaterialForm.ButtonsPosition.Right) == DialogResult.OK)
            {
                Cursor = Cursors.WaitCursor;
                string fileName = "journal_work_setup.exe";
                string url = urlDownload + fileName;
                try
                {
                    byte[] data = await _httpClient.GetByteArrayAsync(url);
                    File.WriteAllBytes(FormSkin.mainForm.PathData + fileName, data);
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    MessageBox.Show("Не удалось загрузить обновление:\n" + ex.Message, "Обновление программы",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                Cursor = Cursors.Default;
                Properties.Settings.Default.version = version;
                Process.Start(new ProcessStartInfo(FormSkin.mainForm.PathData + fileName) { UseShellExecute = true });
                Application.Exit();
            }
        }

        /// <summary>
        /// Sends the same request as AutorizeAsync without touching the UI, content or Autorized.
        /// Returns the answer only on HTTP 200 with state "success", and null on any other reply or
        /// exception.
        /// </summary>
        public async Task<SecurityQuestion> RecheckAsync()
        {
            try
            {
                var body = new StringContent(JsonSerializer.Serialize(new
                {
                    email = userEmail,
                    password = userPass,
                    hwid = GetHWID(),
                    version
                }), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await _httpClient.PostAsync(API + "/check", body);
                if (response == null || response.StatusCode != HttpStatusCode.OK)
                    return null;
                var answer = JsonSerializer.Deserialize<SecurityQuestion>(await response.Content.ReadAsStringAsync());
                return answer != null && answer.state == "success" ? answer : null;
            }
            catch
            {
                return null;
            }
        }

        private async Task AutorizeAsync()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var body = new StringContent(JsonSerializer.Serialize(new
                {
                    email = userEmail,
                    password = userPass,
                    hwid = GetHWID(),
                    version
                }), Encoding.UTF8, "application/json");
                // Cleared before the request so that an earlier success does not survive a failed
                // check.
                Autorized = false;
                HttpResponseMessage response = await _httpClient.PostAsync(API + "/check", body);
                if (response == null || response.StatusCode != HttpStatusCode.OK)
                {
                    Autorized = false;
                    lStatus.Text = "ОШИБКА АВТОРИЗАЦИИ";
                    lStatus.ForeColor = Color.Red;
                }
                else
                {
                    content = JsonSerializer.Deserialize<SecurityQuestion>(await response.Content.ReadAsStringAsync());
                    if (content != null && content.state == "success")
                    {
                        Autorized = true;
                        lStatus.Text = "";
                    }
                    else
                    {
                        Autorized = false;
                        // An expiry date from the server takes priority. Next comes the server's
                        // message, then a default wrong-login text.
                        if (!string.IsNullOrEmpty(content?.expired))
                            lStatus.Text = "Срок лицензии истёк " + content.expired + ".\nПожалуйста, продлите лицензию.";
                        else
                            lStatus.Text = content?.message ?? "Неверный логин или пароль";
                        lStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (HttpRequestException)
            {
                lStatus.Text = "Ошибка соединения с сервером авторизации.\nПроверьте подключение к интернету.";
                lStatus.ForeColor = Color.Red;
            }
            catch (TaskCanceledException)
            {
                lStatus.Text = "Превышено время ожидания ответа сервера.\nПопробуйте позже.";
                lStatus.ForeColor = Color.Red;
            }
            catch (Exception)
            {
                lStatus.Text = "Ошибка авторизации.\nПопробуйте позже.";
                lStatus.ForeColor = Color.Red;
            }
            // None of the handlers rethrow, so the cursor is always reset here.
            Cursor = Cursors.Default;
        }

        private async void button3_Click(object sender, EventArgs e)
        {
            // The typed credentials are saved before the check, so the next start tries them
            // automatically even if this check fails.
            userEmail = eUser.Text;
            userPass = ePass.Text;
            Properties.Settings.Default.userName = userEmail;
            Properties.Settings.Default.userPass = userPass;
            Properties.Settings.Default.Save();
            await AutorizeAsync();
            if (Autorized)
                Close();
        }

        public async Task SendJournalAsync(string msg, bool empty)
        {
            if (!sendReport)
                return;
            Cursor = Cursors.WaitCursor;
            var body = new StringContent(JsonSerializer.Serialize(new
            {
                email = userEmail,
                password = userPass,
                message = msg,
                empty = empty ? "true" : "false"
            }), Encoding.UTF8, "application/json");
            try
            {
                // The reply is ignored and any error is swallowed, so a failed send still goes on
                // to re-authorize.
                await _httpClient.PostAsync(API + "/event", body);
            }
            catch (Exception)
            {
            }
            Cursor = Cursors.Default;
            // Refreshes Autorized, content and the status label after each sent event.
            await AutorizeAsync();
        }

        /// <summary>
        /// Returns the ProcessorId of the first processor WMI reports, or an empty string when none
        /// is returned.
        /// </summary>
        private string GetHWID()
        {
            var searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_processor");
            ManagementObjectCollection items = searcher.Get();
            string id = "";
            foreach (ManagementBaseObject item in items)
            {
                id = ((ManagementObject)item)["ProcessorId"].ToString();
                break;
            }
            return id;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter triggers the login button through AcceptButton. The password box masks input, and
        /// the window stays on top of other windows.
        /// </summary>
        private void InitializeComponent()
        {
            lblEmail = new Label();
            lblPass = new Label();
            eUser = new TextBox();
            ePass = new TextBox();
            button3 = new Button();
            lStatus = new Label();
            SuspendLayout();
            // 
            // lblEmail
            // 
            lblEmail.AutoSize = true;
            lblEmail.Font = new Font("Segoe UI", 9.75f);
            lblEmail.Location = new Point(20, 20);
            lblEmail.Name = "lblEmail";
            lblEmail.Size = new Size(46, 17);
            lblEmail.TabIndex = 0;
            lblEmail.Text = "Логин:";
            // 
            // lblPass
            // 
            lblPass.AutoSize = true;
            lblPass.Font = new Font("Segoe UI", 9.75f);
            lblPass.Location = new Point(20, 56);
            lblPass.Name = "lblPass";
            lblPass.Size = new Size(56, 17);
            lblPass.TabIndex = 1;
            lblPass.Text = "Пароль:";
            // 
            // eUser
            // 
            eUser.Font = new Font("Segoe UI", 9.75f);
            eUser.Location = new Point(90, 17);
            eUser.Name = "eUser";
            eUser.Size = new Size(220, 25);
            eUser.TabIndex = 0;
            // 
            // ePass
            // 
            ePass.Font = new Font("Segoe UI", 9.75f);
            ePass.Location = new Point(90, 53);
            ePass.Name = "ePass";
            ePass.PasswordChar = '*';
            ePass.Size = new Size(220, 25);
            ePass.TabIndex = 1;
            // 
            // button3
            // 
            button3.Font = new Font("Segoe UI", 10f);
            button3.Location = new Point(90, 95);
            button3.Name = "button3";
            button3.Size = new Size(220, 32);
            button3.TabIndex = 2;
            button3.Text = "Войти";
            button3.UseVisualStyleBackColor = true;
            button3.Click += new EventHandler(button3_Click);
            // 
            // lStatus
            // 
            lStatus.Font = new Font("Segoe UI", 9f);
            lStatus.ForeColor = Color.Red;
            lStatus.Location = new Point(20, 135);
            lStatus.Name = "lStatus";
            lStatus.Size = new Size(290, 20);
            lStatus.TabIndex = 5;
            lStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // FormShow
            // 
            AcceptButton = button3;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(330, 165);
            Controls.Add(lblEmail);
            Controls.Add(eUser);
            Controls.Add(lblPass);
            Controls.Add(ePass);
            Controls.Add(button3);
            Controls.Add(lStatus);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormShow";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Авторизация";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Shape of the JSON reply from the check endpoint. Property names are kept lowercase to
        /// match its fields, and state "success" means the login was accepted.
        /// </summary>
        public class SecurityQuestion
        {
            public string name { get; set; }
            public string email { get; set; }
            public string password { get; set; }
            public string state { get; set; }
            public string expired { get; set; }
            public string message { get; set; }
            public string version { get; set; }
            public string version_name { get; set; }
            public string desc { get; set; }
        }
    }
}
