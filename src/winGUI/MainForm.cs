/*
 * Builds the start window in code and keeps two flags, room_running and web_running. The buttons
 * flip these flags, and ShowStatus renders them into button captions and the status label.
 * Starting the room creates a fresh ServerCore and calls Init. The web button is enabled only
 * while the room runs and calls StartHttp or StopHttp on that same ServerCore. StopAll, reached
 * from the room button and on closing, calls Kill and clears both flags.
 */
using System;
using System.Windows.Forms;
using cb0tServer;

namespace sb0t_winGUI
{
    /// <summary>
    /// The start window: one button starts and stops the room, one the web server.
    /// </summary>
    internal class MainForm : Form
    {
        private ServerCore server;
        private bool room_running;
        private bool web_running;
        private Button room_button = new Button();
        private Button web_button = new Button();
        private Label status_label = new Label();

        public MainForm()
        {
            this.Text = "sb0t - " + CoreSettings.room_name;
            this.ClientSize = new System.Drawing.Size(300, 110);

            this.room_button.SetBounds(10, 10, 135, 30);
            this.room_button.Text = "Start room";
            this.room_button.Click += this.RoomButtonClick;

            this.web_button.SetBounds(155, 10, 135, 30);
            this.web_button.Text = "Start web server";
            this.web_button.Enabled = false;
            this.web_button.Click += this.WebButtonClick;

            this.status_label.SetBounds(10, 55, 280, 45);

            this.Controls.Add(this.room_button);
            this.Controls.Add(this.web_button);
            this.Controls.Add(this.status_label);
            this.FormClosing += delegate { this.StopAll(); };
            // Autostart goes through the same click handler once the form loads, so the flags and
            // captions match a manual start.
            this.Load += delegate { if (CoreSettings.autostart) this.RoomButtonClick(this, EventArgs.Empty); };
            this.ShowStatus();
        }

        private void RoomButtonClick(object sender, EventArgs e)
        {
            if (this.room_running)
                this.StopAll();
            else
            {
                this.server = new ServerCore();

                this.server.Init();
                this.room_running = true;
                // The web flag is copied from WebServerSettings.enabled, so after a start with the
                // setting on, the button offers "Stop web server".
                this.web_running = WebServerSettings.enabled;
            }

            this.ShowStatus();
        }

        private void WebButtonClick(object sender, EventArgs e)
        {
            if (this.web_running)
                this.server.StopHttp();
            else
                this.server.StartHttp();

            this.web_running = !this.web_running;
            this.ShowStatus();
        }

        private void StopAll()
        {
            if (this.room_running)
                this.server.Kill();

            // Both flags are cleared even when the room was not running, so closing an idle window
            // calls nothing on the server.
            this.room_running = false;
            this.web_running = false;
        }

        private void ShowStatus()
        {
            this.room_button.Text = this.room_running ? "Stop room" : "Start room";
            this.web_button.Text = this.web_running ? "Stop web server" : "Start web server";
            this.web_button.Enabled = this.room_running;
            this.status_label.Text = "Room: " + (this.room_running ? "running on port " + CoreSettings.room_port : "stopped") +
                "\r\nWeb server: " + (this.web_running ? "running on port " + WebServerSettings.port : "stopped");
        }
    }
}
