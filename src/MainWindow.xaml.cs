/*
 * Runs the desktop window that manages a Windows service and shows the logs of a file monitor next
 * to it. On load it decrypts the settings file into m_sfc and starts two threads on an
 * sfFileMonitor: a log reader, and a file watcher rooted at the save folder. A third thread polls
 * the service status once a second and enables the start, stop and restart buttons to match.
 * Worker threads hand log entries back through SetLogData, which keeps every entry and shows those
 * of the selected type. When the settings popup finds a change, Save writes the file, restarts the
 * monitor threads and then restarts the service.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ScanServerManager
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set and read only by Resize, which flips it on each header double-click.
        /// </summary>
        private bool isMaximumSize;

        /// <summary>
        /// Name of the Windows service that every ServiceController in this class opens, for start,
        /// stop and status polling.
        /// </summary>
        private string serviceName = "EPSmartSecureScanUtilSvc_FTP";
        /// <summary>
        /// Starts at 0, a value that no poll returns, so the first poll always shows the status.
        /// </summary>
        private ServiceControllerStatus serviceStatus = 0;
       
        /// <summary>
        /// Current settings. LoadConfig first sets a default object, then the decrypted file
        /// contents when the file can be read. GetInputConfig and SaveConfig write the form values
        /// into this object in place.
        /// </summary>
        private EPSFTPUtilConfig m_sfc = null;
        /// <summary>
        /// Shared by the log-reader thread and the file-monitor thread. Its bQuit flag stops both
        /// at once.
        /// </summary>
        private sfFileMonitor ftpMonitor;

        /// <summary>
        /// Kept so StartFileMonitor can wait for the previous threads to exit before starting new
        /// ones.
        /// </summary>
        private Thread t_ftpMonitor;
        private Thread t_LogReader;
        /// <summary>
        /// Service status poller, replaced only through MonitoringServiceStart.
        /// </summary>
        private Thread t_ServiceMonitor;

        /// <summary>
        /// Log type shown in the table. Type 1 shows the file name and size columns; type 2 shows
        /// the message column and the detail-log save button. SetLogData filters clLog.LogType
        /// against this value.
        /// </summary>
        private int currLogType = 1;

        /// <summary>
        /// Every entry received, sorted newest first after each add. The code shown only adds to
        /// it, never removes.
        /// </summary>
        private List<clLog> logData = new List<clLog>();
        /// <summary>
        /// The subset of logData with the current log type, rebuilt on each SetLogData call and
        /// bound to dg_LogTable.
        /// </summary>
        private List<clLog> currLogData = new List<clLog>();

        /// <summary>
        /// Stop request for MonitoringService, checked once per loop pass. A stop can take about a
        /// second, plus the time of one status query, to be seen.
        /// </summary>
        private bool bQuit_ServiceMonitor = false;


        /// <summary>
        /// Set by the -i argument. While true, Cancel and a successful Save end the application
        /// instead of returning to the main view, and GetInputConfig always reports a change.
        /// </summary>
        private bool isInstalling = false;

        /// <summary>
        /// Starts the AppLog flush thread first, then creates the file monitor so Window_Loaded can
        /// configure it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // This thread is not marked as background. Window_Closed asks it to stop through
            // AppLog.bQuit.
            Thread th = new Thread(new AppLog().trFlushLog);
            th.Start();

            ftpMonitor = new sfFileMonitor();
        }

        /// <summary>
        /// Order matters here. LoadConfig must run before StartFileMonitor, which reads
        /// m_sfc.SavePath, and the log path must be set before the log reader starts.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Logs folder next to the entry executable. btn_SaveDetailLog_Click also copies its
            // detail logs from here.
            ftpMonitor.m_LogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Logs");
            ftpMonitor.MainWnd = this;

            LoadConfig();
            StartFileMonitor();
            MonitoringServiceStart();

            // Shows the file version of this executable in the header.
            FileVersionInfo verinfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            tb_Version.Text = $"ver {verinfo.FileVersion}";

            // GetCommandLineArgs puts the program path at index 0, so args[1] is the first real
            // argument.
            string[] args = Environment.GetCommandLineArgs();
            if ((args != null) && (args.Length > 1))
            {
                // Any other first argument skips both install mode and the SetCurrentLogType call
                // in the else branch.
                if(args[1] == "-i")
                {
                    isInstalling = true;
                    ShowSettingPopup();
                }
            }
            else
            {
                // Applies the column layout for file logs; currLogType already starts at 1.
                SetCurrentLogType(1);
            }
            
        }

        /// <summary>
        /// Only raises the stop flags; it does not wait for any thread to exit.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            AppLog.bQuit = true;
            ftpMonitor.bQuit = true;

            bQuit_ServiceMonitor = true;
        }

        /// <summary>
        /// Start and stop run on the UI thread. The button states change only when the next status
        /// poll sees the new state.
        /// </summary>
        private void btn_Service_Start_Click(object sender, RoutedEventArgs e)
        {
            StartService();
        }
        private void btn_Service_Stop_Click(object sender, RoutedEventArgs e)
        {
            StopService();
        }
        /// <summary>
        /// Runs on its own thread because RestartService sleeps for two seconds between stop and
        /// start.
        /// </summary>
        private void btn_Service_ReStart_Click(object sender, RoutedEventArgs e)
        {
            Thread t = new Thread(new ThreadStart(RestartService));
            t.Start();
        }

        private void btn_Setting_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingPopup();
        }

        /// <summary>
        /// In install mode, closing the popup ends the application without saving.
        /// </summary>
        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (isInstalling)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
            HideSettingPopup();
        }

        /// <summary>
        /// GetInputConfig returns null when nothing changed or reading the form threw. In that case
        /// the popup just closes and no save or restart happens.
        /// </summary>
        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            EPSFTPUtilConfig conf = GetInputConfig();
            HideSettingPopup();

            if (conf != null)
            {
                // SaveConfig reads the form controls again rather than using conf. It must
                // therefore run before anything resets those controls.
                // A failed save neither ends install mode nor restarts anything with unsaved
                // settings.
                if (!SaveConfig())
                {
                    return;
                }
                // Install mode only writes the file. The monitor threads and the service are left
                // alone, and the application exits.
                if(isInstalling)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                // The log reader and the file monitor are restarted before the service so they
                // pick up the new settings, the monitor watching the new save folder.
                // The service restart itself runs off the UI thread.
                StartFileMonitor();
                Thread t = new Thread(new ThreadStart(RestartService));
                t.Start();
            }
        }

        /// <summary>
        /// Switching type recomputes currLogData from logData through SetLogData(null), without
        /// adding an entry.
        /// </summary>
        private void rb_fileLog_Checked(object sender, RoutedEventArgs e)
        {
            if(currLogType != 1)
            {
                currLogType = 1;
                SetCurrentLogType(currLogType);
                SetLogData(null);
            }
        }

        /// <summary>
        /// Same as rb_fileLog_Checked, for type 2.
        /// </summary>
        private void rb_DetailLog_Checked(object sender, RoutedEventArgs e)
        {
            if (currLogType != 2)
            {
                currLogType = 2;
                SetCurrentLogType(currLogType);
                SetLogData(null);


            }

        }

        /// <summary>
        /// Copies today's two detail logs next to the chosen file name. For a chosen report.log,
        /// {today}_fd.log becomes report_ftp.log and {today}_sd.log becomes report_sftp.log. A
        /// missing source is skipped and an existing target is overwritten.
        /// </summary>
        private void btn_SaveDetailLog_Click(object sender, RoutedEventArgs e)
        {
            // The source names use the local date in yyyyMMdd form, so only the current day's logs
            // are copied.
            string today = DateTime.Now.ToString("yyyyMMdd");

            string srcFtp = Path.Combine(ftpMonitor.m_LogPath, $"{today}_fd.log");
            string srcSftp = Path.Combine(ftpMonitor.m_LogPath, $"{today}_sd.log");

            CommonSaveFileDialog dlg = new CommonSaveFileDialog();

            dlg.AlwaysAppendDefaultExtension = true;
            dlg.DefaultExtension = ".log";
            dlg.DefaultFileName = $"Detail_Log_{today}.log";
            dlg.Filters.Add(new CommonFileDialogFilter("텍스트 문서", "*.log"));

            if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                var saveFolder = Path.GetDirectoryName(dlg.FileName);
                var fileName = Path.GetFileNameWithoutExtension(dlg.FileName);
                var ext = Path.GetExtension(dlg.FileName);

                // If the first copy fails, the second is skipped and the error is only logged.
                try
                {
                    if (File.Exists(srcFtp))
                    {
                        File.Copy(srcFtp, Path.Combine(saveFolder, $"{fileName}_ftp{ext}"), true);
                    }
                    if (File.Exists(srcSftp))
                    {
                        File.Copy(srcSftp, Path.Combine(saveFolder, $"{fileName}_sftp{ext}"), true);
                    }
                }
                catch (Exception exp)
                {
                    AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
                }

            }
        }

        void StartFileMonitor()
        {
            // Stops the running log reader and file monitor, which share bQuit, and waits for both
            // to exit before starting new ones, so at most one of each uses ftpMonitor at a time.
            // This blocks the caller until the old threads end.
            ftpMonitor.bQuit = true;
            while (((t_LogReader != null) && (t_LogReader.IsAlive)) || ((t_ftpMonitor != null) && (t_ftpMonitor.IsAlive)))
            {
                Thread.Sleep(100);
            }
            // The flag must be cleared only after the old threads are gone. Otherwise an old
            // thread would never see the stop request.
            ftpMonitor.bQuit = false;
            // Needs m_sfc from LoadConfig; its SavePath becomes the monitor's root folder.
            ftpMonitor.m_RootPath = m_sfc.SavePath;

            t_LogReader = new Thread(new ThreadStart(ftpMonitor.trLogReader));
            t_LogReader.IsBackground = true;
            t_LogReader.Start();

            t_ftpMonitor = new Thread(new ThreadStart(ftpMonitor.trMonitorFiles));
            t_ftpMonitor.IsBackground = true;
            t_ftpMonitor.Start();
        }

        /// <summary>
        /// Start only issues the request; the result appears through MonitoringService. Any
        /// exception is logged and swallowed.
        /// </summary>
        void StartService()
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    serviceController.Start();
                }
            }
            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
            }

        }

        void StopService()
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    serviceController.Stop();
                }
            }
            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
            }

        }

        /// <summary>
        /// Stop returns without waiting, so the fixed 2-second pause gives the service time to stop
        /// before Start. If it has not stopped by then, the Start error is only logged.
        /// </summary>
        void RestartService()
        {
            StopService();
            Thread.Sleep(2000);
            StartService();
        }

        /// <summary>
        /// Uses the same stop, wait and restart pattern as StartFileMonitor, so at most one poller
        /// runs. The caller is blocked while an old poller finishes.
        /// </summary>
        private void MonitoringServiceStart()
        {
            bQuit_ServiceMonitor = true;
            while ((t_ServiceMonitor != null) && (t_ServiceMonitor.IsAlive))
            {
                Thread.Sleep(100);
            }
            bQuit_ServiceMonitor = false;

            t_ServiceMonitor = new Thread(new ThreadStart(MonitoringService));
            t_ServiceMonitor.IsBackground = true;
            t_ServiceMonitor.Start();
        }

        /// <summary>
        /// Polls once per second and touches the UI only when the status differs from the last one
        /// seen. For example, Running then StopPending enables only the start button. Paused and
        /// the other states leave the buttons and text as they were but are still stored, so a
        /// later return to Running repaints.
        /// </summary>
        private void MonitoringService()
        {
            while (!bQuit_ServiceMonitor)
            {
                try
                {
                    ServiceControllerStatus status;
                    using (ServiceController serviceController = new ServiceController(serviceName))
                    {
                        status = serviceController.Status;
                    }

                    if (serviceStatus != status)
                    {
                        serviceStatus = status;
                        // Invoke blocks this thread until the UI thread has applied the change.
                        Dispatcher.Invoke(() =>
                        {
                            // Reads the field rather than the local status; both hold the same
                            // value here because only this thread writes serviceStatus.
                            switch (serviceStatus)
                            {
                                case ServiceControllerStatus.StartPending:
                                case ServiceControllerStatus.Running:
                                    btn_service_start.IsEnabled = false;
                                    btn_service_stop.IsEnabled = true;
                                    btn_service_restart.IsEnabled = true;
                                    tb_service_status.Text = "서비스가 동작중입니다.";
                                    break;
                                case ServiceControllerStatus.Stopped:
                                case ServiceControllerStatus.StopPending:
                                    btn_service_start.IsEnabled = true;
                                    btn_service_stop.IsEnabled = false;
                                    btn_service_restart.IsEnabled = false;
                                    tb_service_status.Text = "서비스가 중지되었습니다.";
                                    break;
                                default:
                                    break;
                            }
                        });
                    }
                }
                catch(Exception exp)
                {
                    AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Appends a time TextBlock and a message TextBlock, styled as table body text, to the
        /// StackPanels named grid_Col_0 and grid_Col_1. It always goes through Dispatcher.Invoke,
        /// which also runs directly when called on the UI thread. Errors thrown inside are logged.
        /// </summary>
        public void SetLogData2(string timestr, string log)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    var textBlock_time = new TextBlock();
                    textBlock_time.Text = timestr;
                    textBlock_time.Style = (Style)FindResource("tb_TableBody");
                    StackPanel grid_Col_1 = (StackPanel)FindName("grid_Col_0");
                    grid_Col_1.Children.Add(textBlock_time);

                    var textBlock_log = new TextBlock();
                    textBlock_log.Text = log;
                    textBlock_log.Style = (Style)FindResource("tb_TableBody");
                    StackPanel grid_Col_2 = (StackPanel)FindName("grid_Col_1");
                    grid_Col_2.Children.Add(textBlock_log);
                });

            }
            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
            }
        }

        /// <summary>
        /// Same append as SetLogData2 but without the table style. From another thread it re-enters
        /// itself on the UI thread and waits. Errors go to Trace, not AppLog.
        /// </summary>
        public void SetLogData(string timestr, string log)
        {
            if (Dispatcher.CheckAccess())
            {
                try
                {
                    var textBlock_time = new TextBlock();
                    textBlock_time.Text = timestr;
                    StackPanel grid_Col_1 = (StackPanel)FindName("grid_Col_0");
                    grid_Col_1.Children.Add(textBlock_time);

                    var textBlock_log = new TextBlock();
                    textBlock_log.Text = log;
                    StackPanel grid_Col_2 = (StackPanel)FindName("grid_Col_1");
                    grid_Col_2.Children.Add(textBlock_log);
                }
                catch (Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine("SetLogData2 Err:" + exp);
                }
            } 
            else
            {
                Dispatcher.Invoke(() =>
                {
                    SetLogData(timestr, log);
                });
            }
        }

        /// <summary>
        /// Only switches column and button visibility; the rows themselves are refiltered by
        /// SetLogData.
        /// </summary>
        private void SetCurrentLogType(int selectedType)
        {
            if (Dispatcher.CheckAccess())
            {
                currLogType = selectedType;

                if (currLogType == 1)
                {
                    col_LogMsg.Visibility = Visibility.Collapsed;
                    btn_SaveDetailLog.Visibility = Visibility.Collapsed;
                    col_FileName.Visibility = Visibility.Visible;
                    col_FileSize.Visibility = Visibility.Visible;
                }
                else
                {
                    col_LogMsg.Visibility = Visibility.Visible;
                    btn_SaveDetailLog.Visibility = Visibility.Visible;
                    col_FileName.Visibility = Visibility.Collapsed;
                    col_FileSize.Visibility = Visibility.Collapsed;
                }
                
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    SetCurrentLogType(selectedType);
                });
            }
        }

        /// <summary>
        /// With a log, it adds the entry and re-sorts all entries newest first; with null, it only
        /// refilters. Either way currLogData is rebuilt for currLogType and rebound. For example,
        /// entries of types 1, 2 and 1 with type 2 selected give a one-row table.
        /// </summary>
        public void SetLogData(clLog log)
        {
            if (Dispatcher.CheckAccess())
            {
                try
                {

                    if (log != null)
                    {
                        logData.Add(log);
                        // The full list is sorted again on every add, so the cost grows with the
                        // number of entries kept.
                        logData = logData.OrderByDescending(x => x.CreateTime).ToList();
                    }
                    currLogData = logData.Where(x => x.LogType == currLogType).ToList();

                    // Assigning a new list object replaces the binding; Refresh then redraws the
                    // default view.
                    dg_LogTable.ItemsSource = currLogData;
                    CollectionViewSource.GetDefaultView(dg_LogTable.ItemsSource).Refresh();
                }
                catch (Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine("SetLogData add Err:" + exp);
                }

            }
            else
            {
                // Queued without waiting: StartFileMonitor, on the UI thread, waits for the log
                // reader to end, so a reader blocked here would hang both.
                Dispatcher.InvokeAsync(() =>
                {
                    SetLogData(log);
                });
            }
        }

        /// <summary>
        /// Binds the filtered list, which may still be empty, when the grid first loads.
        /// </summary>
        private void dg_LogTable_Loaded(object sender, RoutedEventArgs e)
        {
            dg_LogTable.ItemsSource = currLogData;
        }

        /// <summary>
        /// A single click drags the window by its header; a double click toggles maximize through
        /// Resize.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                DragMove();
                e.Handled = true;
            }
            else if (e.ClickCount == 2)
            {
                Resize();
            }
        }

        /// <summary>
        /// MaxHeight is set to the maximized primary screen height before maximizing, so the
        /// maximized window is no taller than that.
        /// </summary>
        private void Resize()
        {
            Dispatcher.Invoke(() =>
            {
                if (isMaximumSize == false)
                {
                    isMaximumSize = true;
                    this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                    Application.Current.MainWindow.WindowState = WindowState.Maximized;
                }
                else
                {
                    isMaximumSize = false;
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                }
            });
        }

        private void btn_x_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void btn_minimized_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Reads the settings file beside the executable. The file holds 64 random bytes A, then 64
        /// random bytes B, then the ciphertext, with key[i] = A[i] XOR B[32+i] and iv[i] = A[32+i]
        /// XOR B[i], matching SaveConfig. A missing file, a file of 128 bytes or less, or any
        /// decrypt or parse error leaves the default config and logs the error.
        /// </summary>
        private void LoadConfig()
        {
            m_sfc = new EPSFTPUtilConfig();
            try
            {
                string _cfg = AppDomain.CurrentDomain.BaseDirectory + "\\ScanServerUtil.cfg";
                if (File.Exists(_cfg) == false)
                {
                    return;
                }

                byte[] decrypted;
                string json;

                byte[] buffer = File.ReadAllBytes(_cfg);

                if ((buffer == null) || buffer.Length <= 128)
                {
                    return;
                }

                // For example, a 192-byte file leaves 64 bytes of ciphertext after the 128-byte
                // header.
                byte[] content = new byte[buffer.Length - 128];
                byte[] key = new byte[32];
                byte[] iv = new byte[32];

                for (int nLoop = 0; nLoop < 32; nLoop++)
                {
                    // buffer[i] is A[i] and buffer[96+i] is B[32+i]; buffer[32+i] is A[32+i] and
                    // buffer[64+i] is B[i].
                    key[nLoop] = (byte)(buffer[nLoop] ^ buffer[64 + nLoop + 32]);
                    iv[nLoop] = (byte)(buffer[nLoop + 32] ^ buffer[64 + nLoop]);
                }

                Buffer.BlockCopy(buffer, 128, content, 0, content.Length);
                // A 32-byte IV makes AESDecrypt use a 256-bit block, so the ciphertext length must
                // be a multiple of 32 bytes.
                decrypted = AESDecrypt(content, key, iv, CipherMode.CBC);
                json = Encoding.UTF8.GetString(decrypted);
                m_sfc = JsonConvert.DeserializeObject<EPSFTPUtilConfig>(json);
            }

            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
            }
        }

        /// <summary>
        /// Copies the form into m_sfc and reports whether a save is due. It returns a new, empty
        /// EPSFTPUtilConfig as a non-null signal when a field differs, the file is missing or
        /// install mode is on. It returns null when nothing changed or a control threw. The
        /// returned object carries no settings; the values live in m_sfc, which is updated even
        /// when null is returned.
        /// </summary>
        private EPSFTPUtilConfig GetInputConfig()
        {
            EPSFTPUtilConfig inputValue = new EPSFTPUtilConfig();
            bool isDiff = false;

            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ScanServerUtil.cfg") == false)
                {
                    isDiff = true;
                }
                if(isInstalling)
                {
                    isDiff = true;
                }

                // An empty selection stores an empty address without counting as a change.
                if (cb_PCIP.SelectedIndex > -1)
                {
                    ComboBoxItem item = (ComboBoxItem)cb_PCIP.SelectedValue;
                    if (m_sfc.IPAddr != item.Content.ToString())
                    {
                        isDiff = true;
                    }
                    m_sfc.IPAddr = item.Content.ToString();
                }
                else
                {
                    m_sfc.IPAddr = "";
                }

                // SFTP is not editable in the form and is always reset to 22. Non-numeric FTP
                // input falls back to the default of 21.
                int port_ftp = 21;
                int port_sftp = 22;

                // For example, "2121" gives 2121, while "abc" or an empty box gives 21.
                if (!Int32.TryParse(tb_PortNumber_ftp.Text, out port_ftp))
                {
                    port_ftp = 21;
                }
                if (m_sfc.FTPPort != port_ftp)
                {
                    isDiff = true;
                }
                if (m_sfc.SFTPPort != port_sftp)
                {
                    isDiff = true;
                }

                // Compares against the nullable IsChecked, so an indeterminate box counts as a
                // change; the stored value then treats it as false.
                if (m_sfc.IsAnonymous != chk_Anonymous.IsChecked)
                {
                    isDiff = true;
                }

                if (m_sfc.SavePath != tb_SavePath.Text)
                {
                    isDiff = true;
                }
                if (m_sfc.UserID != tb_ID.Text)
                {
                    isDiff = true;
                }
                if (m_sfc.UserPass != tb_PW.Password)
                {
                    isDiff = true;
                }
                if (m_sfc.PCName != tb_PCName.Text)
                {
                    isDiff = true;
                }

                // Unlike SaveConfig, this copies the ID and password even for anonymous access;
                // SaveConfig clears them before writing.
                m_sfc.FTPPort = port_ftp;
                m_sfc.SFTPPort = port_sftp;
                m_sfc.IsAnonymous = chk_Anonymous.IsChecked == true;
                m_sfc.SavePath = tb_SavePath.Text;
                m_sfc.UserID = tb_ID.Text;
                m_sfc.UserPass = tb_PW.Password;
                m_sfc.PCName = tb_PCName.Text;

            }
            catch (Exception)
            {
                return null;
            }

            if (isDiff)
            {
                return inputValue;
            }

            return null;
        }

        /// <summary>
        /// Returns false, after logging the error, when the settings could not be written.
        /// </summary>
        private bool SaveConfig()
        {
            try
            {
                // Reads the form again the same way GetInputConfig does, then blanks the ID and
                // password for anonymous access.
                if (cb_PCIP.SelectedIndex > -1)
                {
                    ComboBoxItem item = (ComboBoxItem)cb_PCIP.SelectedValue;
                    m_sfc.IPAddr = item.Content.ToString();
                }
                else
                {
                    m_sfc.IPAddr = "";
                }

                int port_ftp = 21;
                int port_sftp = 22;

                if (!Int32.TryParse(tb_PortNumber_ftp.Text, out port_ftp))
                {
                    port_ftp = 21;
                }
                m_sfc.FTPPort = port_ftp;
                m_sfc.SFTPPort = port_sftp;
                m_sfc.IsAnonymous = chk_Anonymous.IsChecked == true;
                m_sfc.SavePath = tb_SavePath.Text;
                m_sfc.UserID = chk_Anonymous.IsChecked == true ? "" : tb_ID.Text;
                m_sfc.UserPass = chk_Anonymous.IsChecked == true ? "" : tb_PW.Password;
                m_sfc.PCName = tb_PCName.Text;

                // The JSON is encrypted with a key and IV built from two fresh 64-byte random
                // blocks, using the XOR pairing that LoadConfig reverses. Each save therefore
                // writes different bytes.
                string _json = JsonConvert.SerializeObject(m_sfc);

                byte[] blockA = GenerateRandomBlock(64);
                byte[] blockB = GenerateRandomBlock(64);

                byte[] key = new byte[32];
                byte[] iv = new byte[32];

                for (int nLoop = 0; nLoop < 32; nLoop++)
                {
                    key[nLoop] = (byte)(blockA[nLoop] ^ blockB[nLoop + 32]);
                    iv[nLoop] = (byte)(blockA[nLoop + 32] ^ blockB[nLoop]);
                }

                byte[] config = Encoding.UTF8.GetBytes(_json);
                byte[] EncConfig = AESEncrypt(config, key, iv, CipherMode.CBC);

                System.IO.MemoryStream mstream = new System.IO.MemoryStream();
                mstream.Write(blockA, 0, blockA.Length);
                mstream.Write(blockB, 0, blockB.Length);
                // LoadConfig expects exactly this order: blockA, then blockB, then the ciphertext,
                // behind a 128-byte header.
                mstream.Write(EncConfig, 0, EncConfig.Length);

                // WriteAllBytes replaces any existing file; a write failure falls to the catch and
                // returns false.
                File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + "\\ScanServerUtil.cfg", mstream.ToArray());
                mstream.Close();
                return true;
            }
            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills len bytes from the cryptographic random number generator.
        /// </summary>
        public byte[] GenerateRandomBlock(int len)
        {
            byte[] _result = new byte[len];
            new RNGCryptoServiceProvider().GetBytes(_result);
            return _result;
        }

        /// <summary>
        /// Block size comes from the IV length and key size from the key length, so the 32-byte
        /// arrays used here give a 256-bit block and a 256-bit key. PKCS7 pads the output to a
        /// whole block; for example, 40 bytes of JSON become 64 bytes. Empty input throws
        /// ArgumentNullException.
        /// </summary>
        public byte[] AESEncrypt(byte[] plainByteArray, byte[] Key, byte[] IV, CipherMode ciMode)
        {

            // Check arguments.
            if (plainByteArray == null || plainByteArray.Length == 0)
            {
                throw new ArgumentNullException("plainText");
            }
            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }

            RijndaelManaged rijAlg = null;
            byte[] encrypted = null;
            try
            {

                // Create with the specified key and IV. 
                rijAlg = new RijndaelManaged();
                rijAlg.BlockSize = IV.Length * 8;
                rijAlg.KeySize = Key.Length * 8;

                rijAlg.Mode = ciMode;
                rijAlg.Padding = PaddingMode.PKCS7;

                rijAlg.Key = Key;
                rijAlg.IV = IV;
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(Key, IV);

                encrypted = encryptor.TransformFinalBlock(plainByteArray, 0, plainByteArray.Length);

            }
            finally
            {
                // Clear releases the algorithm object's resources, even when the transform throws.
                if (rijAlg != null)
                    rijAlg.Clear();
            }

            return encrypted;
        }

        /// <summary>
        /// Mirrors AESEncrypt. Removing the PKCS7 padding throws a CryptographicException when the
        /// key or IV do not match the data, and LoadConfig logs it.
        /// </summary>
        public byte[] AESDecrypt(byte[] cipherText, byte[] Key, byte[] IV, CipherMode ciMode)
        {

            // Check arguments. 
            if (cipherText == null || cipherText.Length == 0)
            {
                throw new ArgumentNullException("cipherText");
            }
            if (Key == null || Key.Length == 0)
            {
                throw new ArgumentNullException("Key");
            }

            RijndaelManaged rijAlg = null;
            byte[] decrypted = null;

            // Create an RijndaelManaged object with the specified key and IV. 
            try
            {
                rijAlg = new RijndaelManaged();
                rijAlg.BlockSize = IV.Length * 8;
                rijAlg.KeySize = Key.Length * 8;

                rijAlg.Mode = ciMode;
                rijAlg.Padding = PaddingMode.PKCS7;

                rijAlg.Key = Key;
                rijAlg.IV = IV;
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(Key, IV);
                decrypted = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);

            }
            finally
            {
                if (rijAlg != null)
                    rijAlg.Clear();
            }

            return decrypted;
        }

        /// <summary>
        /// Fills the form from m_sfc and shows the backdrop. It then slides the content in from
        /// 3000 units below over 500 ms by animating its top margin.
        /// </summary>
        private void ShowSettingPopup()
        {
            Dispatcher.Invoke(() =>
            {
                DisplayConfig();
                popup_setting_back.Visibility = Visibility.Visible;
            });

            Dispatcher.Invoke(() =>
            {
                ThicknessAnimation thicknessAnimation = new ThicknessAnimation();
                thicknessAnimation.Duration = TimeSpan.FromMilliseconds(500);
                thicknessAnimation.From = new Thickness(0, 3000, 0, 0);
                thicknessAnimation.To = new Thickness(0, 0, 0, 0);


                Storyboard.SetTarget(thicknessAnimation, popup_setting_content);
                Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                Storyboard storyboard = new Storyboard
                {
                    Children = { thicknessAnimation }
                };

                storyboard.Begin();
            });
        }

        /// <summary>
        /// Slides the content out over 400 ms. A helper thread hides the backdrop 300 ms later,
        /// before the slide has finished.
        /// </summary>
        private void HideSettingPopup()
        {
            Dispatcher.Invoke(() =>
            {
                ThicknessAnimation thicknessAnimation = new ThicknessAnimation();
                thicknessAnimation.Duration = TimeSpan.FromMilliseconds(400);
                thicknessAnimation.From = new Thickness(0, 0, 0, 0);
                thicknessAnimation.To = new Thickness(0, 3000, 0, 0);

                Storyboard.SetTarget(thicknessAnimation, popup_setting_content);
                Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                Storyboard storyboard = new Storyboard
                {
                    Children = { thicknessAnimation }
                };


                storyboard.Begin();
            });
            Thread t = new Thread(new ThreadStart(SetSettingPopupBackHidden));
            t.Start();
        }

        private void SetSettingPopupBackHidden()
        {
            Thread.Sleep(300);
            Dispatcher.Invoke(() =>
            {
                popup_setting_back.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Copies m_sfc into the form and floats each filled label. With anonymous access, the ID
        /// and password boxes are hidden and keep their previous contents. The address list holds
        /// the host's IPv4 addresses, with the saved one preselected or else the first.
        /// </summary>
        private void DisplayConfig()
        {
            tb_PortNumber_ftp.Text = m_sfc.FTPPort.ToString();
            PlaceHolder2Label(tb_PortNumber_ftp);

            tb_SavePath.Text = m_sfc.SavePath.ToString();
            PlaceHolder2Label(tb_SavePath);

            chk_Anonymous.IsChecked = m_sfc.IsAnonymous;

            if (m_sfc.IsAnonymous)
            {
                dp_IDAuth.Visibility = Visibility.Hidden;
            }
            else
            {
                dp_IDAuth.Visibility = Visibility.Visible;
                tb_ID.Text = m_sfc.UserID.ToString();
                PlaceHolder2Label(tb_ID);
                tb_PW.Password = m_sfc.UserPass.ToString();
                PlaceHolder2Label(tb_PW);
            }

            // An empty saved name falls back to the machine name.
            tb_PCName.Text = string.IsNullOrEmpty(m_sfc.PCName) ? Environment.MachineName : m_sfc.PCName;
            PlaceHolder2Label(tb_PCName);

            cb_PCIP.Items.Clear();
            List<string> ipAddr = GetCurrentIPAddr();
            foreach (var ip in ipAddr)
            {
                var listItem = new ComboBoxItem();
                listItem.Content = ip;
                listItem.IsSelected = (ip == m_sfc.IPAddr);
                cb_PCIP.Items.Add(listItem);
            }

            // If no item matched the saved address, the first one is selected.
            cb_PCIP.SelectedIndex = (cb_PCIP.SelectedIndex == -1) ? 0 : cb_PCIP.SelectedIndex;
        }

        /// <summary>
        /// Returns the host's IPv4 addresses from a DNS lookup of its own name, in the order DNS
        /// returns them.
        /// </summary>
        private List<string> GetCurrentIPAddr()
        {
            List<string> resultVal = new List<string>();

            foreach (IPAddress ipAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                // IPv4만 필터링.
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    resultVal.Add(ipAddress.ToString());
                }
            }
            return resultVal;
        }

        /// <summary>
        /// The label is the first TextBlock in the StackPanel that holds the Border around the box,
        /// so these casts need that XAML layout. A nonzero left margin means the label still sits
        /// in its placeholder position.
        /// </summary>
        private void tb_Input_GotFocus(object sender, RoutedEventArgs e)
        {
            var originalSource = (StackPanel)(((Border)((TextBox)sender).Parent).Parent);
            var label = (TextBlock)originalSource.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));

            if (label.Margin.Left != 0)
            {
                PlaceHolder2Label(label);
            }
        }

        private void tb_InputPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            var originalSource = (StackPanel)(((Border)((PasswordBox)sender).Parent).Parent);
            var label = (TextBlock)originalSource.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));

            if (label.Margin.Left != 0)
            {
                PlaceHolder2Label(label);
            }
        }

        /// <summary>
        /// The folder dialog opens only on the first focus, while the label is still a placeholder;
        /// later focus just edits the text.
        /// </summary>
        private void tb_Input_GotFocus_OpenDialog(object sender, RoutedEventArgs e)
        {
            var originalSource = (StackPanel)(((Border)((TextBox)sender).Parent).Parent);
            var label = (TextBlock)originalSource.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));

            if (label.Margin.Left != 0)
            {
                PlaceHolder2Label(label);
                OpenFolderDialog();
            }
        }

        /// <summary>
        /// Clicking a placeholder label focuses the box inside the sibling Border of the same
        /// StackPanel.
        /// </summary>
        private void Input_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ((TextBox)((Border)((StackPanel)((TextBlock)sender).Parent).Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(Border))).Child).Focus();
        }

        private void InputPassword_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ((PasswordBox)((Border)((StackPanel)((TextBlock)sender).Parent).Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(Border))).Child).Focus();
        }


        /// <summary>
        /// Leaving an empty box puts its label back as a placeholder; a filled box keeps the label
        /// floated.
        /// </summary>
        private void tb_Input_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            if (textBox.Text.Length == 0)
            {
                var label = (TextBlock)((StackPanel)((Border)textBox.Parent).Parent).Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));
                Label2PlaceHolder(label);
            }
        }

        private void tb_InputPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            if (passwordBox.Password.Length == 0)
            {
                var label = (TextBlock)((StackPanel)((Border)passwordBox.Parent).Parent).Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));
                Label2PlaceHolder(label);
            }
        }

        /// <summary>
        /// Floats a label by animating its margin from (15,-22) to (0,-46) in 100 ms, then applying
        /// the tb_label style. The animation holds its end value, so Margin.Left reads 0
        /// afterwards, which the callers test.
        /// </summary>
        private void PlaceHolder2Label(TextBlock label)
        {
            Dispatcher.Invoke(() =>
            {
                ThicknessAnimation thicknessAnimation = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromMilliseconds(100),
                    DecelerationRatio = 0.9,
                    From = new Thickness(15, -22, 0, 0),
                    To = new Thickness(0, -46, 0, 0)
                };

                Storyboard.SetTarget(thicknessAnimation, label);
                Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                Storyboard storyboard = new Storyboard
                {
                    Children = { thicknessAnimation }
                };
                storyboard.Begin();

                label.Style = (Style)FindResource("tb_label");
            });
        }

        /// <summary>
        /// Floats the label only if it is still a placeholder and the box has text, so
        /// DisplayConfig leaves empty fields as placeholders.
        /// </summary>
        private void PlaceHolder2Label(TextBox textBox)
        {
            var sp = (StackPanel)((Border)textBox.Parent).Parent;
            var label = (TextBlock)sp.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));
            if (label.Margin.Left != 0 && textBox.Text.Length > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    ThicknessAnimation thicknessAnimation = new ThicknessAnimation
                    {
                        Duration = TimeSpan.FromMilliseconds(100),
                        DecelerationRatio = 0.9,
                        From = new Thickness(15, -22, 0, 0),
                        To = new Thickness(0, -46, 0, 0)
                    };

                    Storyboard.SetTarget(thicknessAnimation, label);
                    Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                    Storyboard storyboard = new Storyboard
                    {
                        Children = { thicknessAnimation }
                    };
                    storyboard.Begin();

                    label.Style = (Style)FindResource("tb_label");
                });
            }
        }

        /// <summary>
        /// Same as the TextBox overload, but tests the Password length.
        /// </summary>
        private void PlaceHolder2Label(PasswordBox textBox)
        {
            var sp = (StackPanel)((Border)textBox.Parent).Parent;
            var label = (TextBlock)sp.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));
            if (label.Margin.Left != 0 && textBox.Password.Length > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    ThicknessAnimation thicknessAnimation = new ThicknessAnimation
                    {
                        Duration = TimeSpan.FromMilliseconds(100),
                        DecelerationRatio = 0.9,
                        From = new Thickness(15, -22, 0, 0),
                        To = new Thickness(0, -46, 0, 0)
                    };

                    Storyboard.SetTarget(thicknessAnimation, label);
                    Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                    Storyboard storyboard = new Storyboard
                    {
                        Children = { thicknessAnimation }
                    };
                    storyboard.Begin();

                    label.Style = (Style)FindResource("tb_label");
                });
            }
        }

        /// <summary>
        /// Reverse of PlaceHolder2Label: moves the label back to (15,-22) and applies the
        /// tb_placeHolder style.
        /// </summary>
        private void Label2PlaceHolder(TextBlock label)
        {
            Dispatcher.Invoke(() =>
            {
                ThicknessAnimation thicknessAnimation = new ThicknessAnimation
                {
                    Duration = TimeSpan.FromMilliseconds(100),
                    DecelerationRatio = 0.9,
                    From = new Thickness(0, -46, 0, 0),
                    To = new Thickness(15, -22, 0, 0)
                };

                Storyboard.SetTarget(thicknessAnimation, label);
                Storyboard.SetTargetProperty(thicknessAnimation, new PropertyPath(Border.MarginProperty));

                Storyboard storyboard = new Storyboard
                {
                    Children = { thicknessAnimation }
                };
                storyboard.Begin();

                label.Style = (Style)FindResource("tb_placeHolder");
            });
        }

        /// <summary>
        /// Starts in the current save path and writes the picked folder back into tb_SavePath;
        /// cancelling leaves it unchanged.
        /// </summary>
        private void OpenFolderDialog()
        {
            try
            {
                var dlg = new CommonOpenFileDialog();
                dlg.InitialDirectory = tb_SavePath.Text;
                dlg.IsFolderPicker = true;

                if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    tb_SavePath.Text = dlg.FileName;
                }
            }
            catch (Exception exp)
            {
                AppLog.AddLog(MethodBase.GetCurrentMethod().Name, exp.Message);
            }
        }

        /// <summary>
        /// Floats the save-path label if needed, then always opens the dialog, unlike the focus
        /// handler.
        /// </summary>
        private void btn_OpenFolderDialog_Click(object sender, RoutedEventArgs e)
        {


            var originalSource = (StackPanel)(((Border)tb_SavePath.Parent).Parent);
            var label = (TextBlock)originalSource.Children.Cast<UIElement>().FirstOrDefault(x => x.GetType() == typeof(TextBlock));

            if (label.Margin.Left != 0)
            {
                PlaceHolder2Label(label);
            }

            OpenFolderDialog();
        }

        /// <summary>
        /// Clicking the label floats it and opens the address drop-down.
        /// </summary>
        private void Combo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var textBlock = (TextBlock)sender;
            if (textBlock.Margin.Left != 0)
            {
                PlaceHolder2Label(textBlock);
            }

            cb_PCIP.IsDropDownOpen = true;
        }

        /// <summary>
        /// Shows the ID and password panel again for a named login.
        /// </summary>
        private void chk_Anonymous_Unchecked(object sender, RoutedEventArgs e)
        {
            chk_Anonymous.Style = (Style)(this.FindResource("CheckBox_UnChecked"));
            dp_IDAuth.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hidden keeps the panel's layout space, so the form does not shift.
        /// </summary>
        private void chk_Anonymous_Checked(object sender, RoutedEventArgs e)
        {
            chk_Anonymous.Style = (Style)(this.FindResource("CheckBox_Checked"));
            dp_IDAuth.Visibility = Visibility.Hidden;
        }
    }
}
