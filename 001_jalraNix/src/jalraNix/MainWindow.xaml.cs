/*
 * Runs a small WPF client that logs a user in to a licensing web service, checks this device,
 * lists the customer's products and installs product files, or just the license file, into folders
 * under the application path. Control flows from performLogin to checkDevice and then to
 * getProductsList. Every later call reuses the session id from resp_Login, so a successful login
 * has to come first. The customer id from resp_Device is the key for encoding the saved database
 * list, which is kept in appData between runs. Install targets are built by GetAppPath and checked
 * by ensureInsideAppPath before anything is deleted, created or written.
 */
using valtaLio.DB;
using dgLic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace jalraNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each value's number is used directly as the tab index by the ViewMode setter, so the
        /// order must match the tab order: Login=0, Delay=1, Products=2, DBs=3.
        /// </summary>
        public enum AppViewMode
        {
            Login,
            Delay,
            Products,
            DBs
        }

        /// <summary>
        /// Counts double-clicks on the device id label and is never reset, so once the field is
        /// unlocked it stays unlocked.
        /// </summary>
        private int devIDbls = 0;

        /// <summary>
        /// Bound to listView_DBs, so adding or removing an item updates the grid at once. After a
        /// successful device check it is refilled from the saved, encoded list.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<QuasalorDBConnectionInfo> dbs = new System.Collections.ObjectModel.ObservableCollection<QuasalorDBConnectionInfo>();

        private AppViewMode viewMode;

        /// <summary>
        /// Sent with every web service call to identify this client.
        /// </summary>
        const string productName = "WinX_Updater";
        const string productVersion = "1.0.0.0";

        /// <summary>
        /// Holds what is persisted between runs: the user name, the password and the encoded
        /// database list string.
        /// </summary>
        private QuasalorAppData appData;

        /// <summary>
        /// These stay null until their calls run. checkDevice, getProductsList and the install
        /// handlers all read resp_Login.SessionId.
        /// </summary>
        private QuasalorLicApiResponse_Login resp_Login = null;
        private QuasalorLicApiResponse_CheckDevice resp_Device = null;
        private QuasalorLicApiResponse_GetProducts resp_Products = null;

        public MainWindow()
        {
            InitializeComponent();

            // The tab headers are hidden, so the user can only move between views through the
            // ViewMode property.
            tabItem_Login.Visibility = Visibility.Hidden;
            tabItem_Delay.Visibility = Visibility.Hidden;
            tabItem_Products.Visibility = Visibility.Hidden;
            tabItem_DBs.Visibility = Visibility.Hidden;

            tabControl_Main.HorizontalAlignment = HorizontalAlignment.Stretch;
            tabControl_Main.VerticalAlignment = VerticalAlignment.Stretch;

            // Both status lines start out collapsed with no text.
            setLoginStatus(false, false, "");
            setDeviceStatus(false, false, "");

            btn_Login.Click += Btn_Login_Click;
            btn_CheckDevice.Click += Btn_CheckDevice_Click;

            edt_Pwd.KeyDown += Edt_Pwd_KeyDown;
            lbl_DeviceId.MouseDoubleClick += Lbl_DeviceId_MouseDoubleClick;

            btn_Close.Click += Btn_Close_Click;
            MouseDown += MainWindow_MouseDown;
            KeyDown += MainWindow_KeyDown;

            btn_DBs_Back.Click += Btn_DBs_Back_Click;
            btn_AddDB.Click += Btn_AddDB_Click;
            btn_DBs_GetHash.Click += Btn_DBs_GetHash_Click;
            btn_DBs_Encode_Pwd.Click += Btn_DBs_Encode_Pwd_Click;
            btn_DBs_Decode_Pwd.Click += Btn_DBs_Decode_Pwd_Click;
            btn_GetProducts.Click += Btn_GetProducts_Click;
            // All web calls send the text of this box, not a fresh device id, so an edited value
            // there is what the service sees.
            edt_DeviceId.Text = QuasalorLicUtils.DeviceId(false);

            // Starts the grid with one blank entry that the user can fill in.
            dbs.Add(new QuasalorDBConnectionInfo());

            listView_DBs.ItemsSource = dbs;

            appData = QuasalorUtils.ReadAppData();

            // A null result is replaced with empty data so that later reads and saves of u, p and
            // dbs work.
            if (appData == null)
            {
                appData = new QuasalorAppData();
            }

            edt_UserName.Text = appData.u;
            edt_Pwd.Password = appData.p;

            // When a saved password is present, focus goes to the password box, so pressing Enter
            // there logs in at once.
            if (!string.IsNullOrEmpty(edt_Pwd.Password))
            {
                edt_Pwd.Focus();
            }
            else
            {
                edt_UserName.Focus();
            }
        }

        private void Btn_DBs_Decode_Pwd_Click(object sender, RoutedEventArgs e)
        {
            // The key is the customer of the checked device; before a device check there is none.
            if (resp_Device == null) return;
            edt_DBs_Pwd_Str.Text = valtaLio.QuasalorStrCoder.strDecryptPublic(edt_DBs_Pwd_Str.Text, resp_Device.CustomerId);
        }

        /// <summary>
        /// Encodes the text in place with the customer id; the decode handler reverses it with the
        /// same key.
        /// </summary>
        private void Btn_DBs_Encode_Pwd_Click(object sender, RoutedEventArgs e)
        {
            if (resp_Device == null) return;
            edt_DBs_Pwd_Str.Text = valtaLio.QuasalorStrCoder.strEncryptPublic(edt_DBs_Pwd_Str.Text, resp_Device.CustomerId);
        }

        private void Btn_DBs_GetHash_Click(object sender, RoutedEventArgs e)
        {
            if (resp_Device == null) return;
            // Encodes the whole current list with the customer id and stores the result in
            // appData. The next successful checkDevice decodes it back into dbs. The dialog then
            // shows the same string.
            string hash = valtaLio.QuasalorPublicUtils.EncryptDBs(dbs.ToList(), resp_Device.CustomerId);
            appData.dbs = hash;
            QuasalorUtils.SaveAppData(appData);

            new InputBox(hash).ShowDialog();
        }

        private void Btn_AddDB_Click(object sender, RoutedEventArgs e)
        {
            dbs.Add(new QuasalorDBConnectionInfo());
        }

        /// <summary>
        /// Wired from the row template: each row's button has that row's entry as its DataContext,
        /// and the entry is removed by reference.
        /// </summary>
        private void DeleteDBButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;

            if (btn.DataContext is QuasalorDBConnectionInfo)
            {
                QuasalorDBConnectionInfo di = (QuasalorDBConnectionInfo)btn.DataContext;
                dbs.Remove(di);
            }
        }

        private void Btn_DBs_Back_Click(object sender, RoutedEventArgs e)
        {
            ViewMode = AppViewMode.Products;
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+D opens a password prompt. Only a confirmed dialog whose text matches a value
            // derived from the current date switches to the DBs view.
            if (e.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PwdBox pb = new PwdBox();

                if (pb.ShowDialog() == true)
                {
                    if (pb.Pwd.Equals(DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString()))
                    {
                        ViewMode = AppViewMode.DBs;
                    }
                    else
                    {
                        MessageBox.Show("Wrong password");
                    }
                }
            }
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left button on any part of the window that a control does not handle
            // starts a window drag.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Btn_CheckDevice_Click(object sender, RoutedEventArgs e)
        {
            checkDevice(false);
        }

        private void Btn_GetProducts_Click(object sender, RoutedEventArgs e)
        {
            getProductsList(false);
        }

        private void Lbl_DeviceId_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The first three double-clicks only raise the counter (0→1→2→3). The fourth and every
            // later one make the device id editable and paint it yellow.
            if (devIDbls == 3)
            {
                edt_DeviceId.IsReadOnly = false;
                edt_DeviceId.Background = Brushes.Yellow;
            }
            else
            {
                devIDbls++;
            }
        }

        private void Edt_Pwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                performLogin();
            }
        }

        private void Btn_Login_Click(object sender, RoutedEventArgs e)
        {
            performLogin();
        }

        public AppViewMode ViewMode
        {
            get
            {
                return viewMode;
            }

            set
            {
                viewMode = value;

                // The enum is cast to an int and used as the tab index, which selects the matching
                // tab.
                tabControl_Main.SelectedIndex = (int)viewMode;
            }
        }

        /// <summary>
        /// Errors are shown in OrangeRed and other messages in SkyBlue; a hidden status is
        /// collapsed so it takes no space.
        /// </summary>
        private void setLoginStatus(bool _visible, bool _error, string _msg)
        {
            txtBlock_Status.Foreground = _error ? Brushes.OrangeRed : Brushes.SkyBlue;
            txtBlock_Status.Text = _msg;
            txtBlock_Status.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
            txtBlock_Status.InvalidateVisual();
        }

        private void setDeviceStatus(bool _visible, bool _error, string _msg)
        {
            txtBlock_CheckDevice_Status.Foreground = _error ? Brushes.OrangeRed : Brushes.SkyBlue;
            txtBlock_CheckDevice_Status.Text = _msg;
            txtBlock_CheckDevice_Status.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
            txtBlock_CheckDevice_Status.InvalidateVisual();
        }

        private void setGetProductListStatus(bool _visible, bool _error, string _msg)
        {
            // The button row is 40 or 0 high, and the install progress row is always collapsed
            // here. The button doubles as the status display: its caption is the message, so after
            // a failure it reads as a retry button.
            row_get_products_button.Height = new GridLength(_visible ? 40 : 0);
            row_progress.Height = new GridLength(0);
            btn_GetProducts.Foreground = _error ? Brushes.OrangeRed : Brushes.SkyBlue;
            btn_GetProducts.Content = _msg;
            btn_GetProducts.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
            btn_GetProducts.InvalidateVisual();
        }

        private void setInstallProductStatus(bool _visible, bool _success, string _msg)
        {
            row_get_product_status.Height = new GridLength(_visible ? 40 : 0);
            // A true _success shows SkyBlue, and anything else shows White.
            lbl_GetProductStatus.Foreground = _success ? Brushes.SkyBlue : Brushes.White;
            lbl_GetProductStatus.Content = _msg;
            lbl_GetProductStatus.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
            lbl_GetProductStatus.InvalidateVisual();
        }

        private void doEvents(int _sleepSecs)
        {
            // Invoking an empty action at Background priority waits until queued work with higher
            // priority, such as rendering, has run. This way a status text set just before is
            // painted before the blocking web call. The sleep then blocks the UI thread for whole
            // seconds, so 1 means 1000 ms and 0 skips it.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));

            if (_sleepSecs > 0)
            {
                System.Threading.Thread.Sleep(_sleepSecs * 1000);
            }
        }

        /// <summary>
        /// The password is sent as an MD5 hash of the text entered. The previous cursor is restored
        /// in finally even if the web call throws.
        /// </summary>
        private void performLogin()
        {
            Cursor cur = Cursor;

            try
            {
                Cursor = Cursors.Wait;

                setLoginStatus(true, false, "Connecting ...");
                doEvents(1);

                resp_Login = QuasalorLicWebServiceCaller.Login(edt_DeviceId.Text, edt_UserName.Text, QuasalorUtils.GetMd5Hash(edt_Pwd.Password), productName, productVersion);

                if (resp_Login.Status.IsOk)
                {
                    // Saving the credentials only after a successful login means the constructor
                    // prefills values that worked last time.
                    appData.u = edt_UserName.Text;
                    appData.p = edt_Pwd.Password;

                    QuasalorUtils.SaveAppData(appData);

                    // Passing true skips the second one-second pause, since the login already
                    // paused once.
                    checkDevice(true);
                }
                else
                {
                    setLoginStatus(true, true, resp_Login.Status.Status);
                }
            }
            finally
            {
                Cursor = cur;
            }
        }

        /// <summary>
        /// _afterLogin only decides whether to pause before the call. On success the Delay flag
        /// picks the Delay view and shows the service message there. Otherwise it switches to
        /// Products, loads the product list and restores the saved database entries.
        /// </summary>
        private void checkDevice(bool _afterLogin)
        {
            Cursor cur = Cursor;

            try
            {
                Cursor = Cursors.Wait;

                setDeviceStatus(true, false, "Connecting ... ");

                if (!_afterLogin)
                {
                    doEvents(1);
                }

                resp_Device = QuasalorLicWebServiceCaller.CheckDevice(edt_DeviceId.Text, resp_Login.SessionId, productName, productVersion);

                if (resp_Device.Status.IsOk)
                {
                    lblCompany_Name.Content = resp_Device.CustomerName;

                    if (resp_Device.Delay)
                    {
                        setDeviceStatus(true, false, resp_Device.Status.Status);
                        ViewMode = AppViewMode.Delay;
                    } else
                    {
                        ViewMode = AppViewMode.Products;

                        getProductsList(true);

                        if (!string.IsNullOrEmpty(appData.dbs))
                        {
                            try
                            {
                                // If decoding throws, the empty catch leaves dbs as it was,
                                // because Clear is only reached after a list has been decoded.
                                List<QuasalorDBConnectionInfo> dbList = valtaLio.QuasalorPublicUtils.DecryptDBs(appData.dbs, resp_Device.CustomerId, "");

                                dbs.Clear();

                                foreach (QuasalorDBConnectionInfo db in dbList)
                                {
                                    dbs.Add(db);
                                }
                            }
                            catch
                            {
                               
                            }
                        }

                    }
                }
                else
                {
                    // A failure is shown in both status lines, because this method runs from the
                    // login tab as well as from its own button.
                    setLoginStatus(true, true, resp_Device.Status.Status);
                    setDeviceStatus(true, true, resp_Device.Status.Status);
                }
            }
            finally
            {
                Cursor = cur;
            }
        }

        /// <summary>
        /// On success the list binds straight to the returned products and the button row
        /// collapses. On failure the button shows the service message plus "Retry", and clicking it
        /// calls here again with a pause.
        /// </summary>
        private void getProductsList(bool _fromCheckDevice)
        {
            Cursor cur = Cursor;

            try
            {
                Cursor = Cursors.Wait;

                setGetProductListStatus(true, false, "Connecting ... ");
                setInstallProductStatus(false, false, "");

                if (!_fromCheckDevice)
                {
                    doEvents(1);
                }

                resp_Products = QuasalorLicWebServiceCaller.GetProducts(edt_DeviceId.Text, resp_Login.SessionId, productName, productVersion);

                if (resp_Products.Status.IsOk)
                {
                    setGetProductListStatus(false, false, "Get products");
                    listView_Products.ItemsSource = resp_Products.Products;
                }
                else
                {
                    setGetProductListStatus(true, true, resp_Products.Status.Status + Environment.NewLine + "Retry");
                }
            }
            finally
            {
                Cursor = cur;
            }
        }

        /// <summary>
        /// The clicked row button carries the product version id in Tag, and its ToolTip text
        /// labels the status messages. The list is hidden while installing and shown again in
        /// finally, whether the install works or fails.
        /// </summary>
        private void GetProductButton_Click(object sender, RoutedEventArgs e)
        {
            Cursor cur = Cursor;

            try
            {
                Cursor = Cursors.Wait;

                listView_Products.Visibility = Visibility.Hidden;

                Button btn = (Button)sender;
                string productVersionId = btn.Tag.ToString();

                setInstallProductStatus(true, false, "Installing ... - " + btn.ToolTip?.ToString());

                QuasalorLicApiResponse_GetProductInstallInstructions resp = QuasalorLicWebServiceCaller.GetProductInstallInstructions(edt_DeviceId.Text, resp_Login.SessionId, productName, productVersion, productVersionId);

                if (resp.Status.IsOk)
                {
                    try
                    {
                        // Any exception from the install, such as a failed download or a path
                        // outside the app folder, ends up in this catch and is shown in a message
                        // box.
                        RunInstruction(resp, false);
                        setInstallProductStatus(true, true, "Installed - " + btn.ToolTip?.ToString());
                    }
                    catch (Exception ex)
                    {
                        setInstallProductStatus(true, false, "Error - " + btn.ToolTip?.ToString());

                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    setInstallProductStatus(true, false, "Error - " + btn.ToolTip?.ToString());

                    MessageBox.Show(resp.Status.Status, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                listView_Products.Visibility = Visibility.Visible;
                Cursor = cur;
            }
        }

        /// <summary>
        /// Fetches the same install instructions as a full install, but RunInstruction in
        /// license-only mode writes only the file whose Id is "-lic-".
        /// </summary>
        private void GetLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            string productVersionId = btn.Tag.ToString();

            setInstallProductStatus(true, false, "Getting license ... - " + btn.ToolTip?.ToString());

            QuasalorLicApiResponse_GetProductInstallInstructions resp = QuasalorLicWebServiceCaller.GetProductInstallInstructions(edt_DeviceId.Text, resp_Login.SessionId, productName, productVersion, productVersionId);

            if (resp.Status.IsOk)
            {
                try
                {
                    RunInstruction(resp, true);
                    setInstallProductStatus(true, true, "License saved - " + btn.ToolTip?.ToString());
                }
                catch (Exception ex)
                {
                    setInstallProductStatus(true, true, "License Error - " + btn.ToolTip?.ToString());

                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                setInstallProductStatus(true, true, "License Error - " + btn.ToolTip?.ToString());

                MessageBox.Show(resp.Status.Status, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// In license-only mode the progress row is collapsed and no commands run. A full install
        /// sets the bar maximum to the number of commands plus files; for example, 2 commands and 5
        /// files give 7.
        /// </summary>
        private void RunInstruction(QuasalorLicApiResponse_GetProductInstallInstructions _instruction, bool _licenseOnly)
        {
            row_progress.Height = new GridLength(_licenseOnly ? 0 : 30);

            if (!_licenseOnly)
            {
                progress_Install.Maximum = (_instruction.Commands != null ? _instruction.Commands.Count : 0) +
                                           (_instruction.Files != null ? _instruction.Files.Count : 0);

                progress_Install.Value = 0;

                progress_Install.InvalidateVisual();

                if (_instruction.Commands != null)
                {
                    foreach (QuasalorLicApi_ProductInstallCommand command in _instruction.Commands)
                    {
                        // Only "cleardir" is acted on, matched without case; other command names
                        // are skipped and do not advance the bar.
                        if (command.Command.ToLower().Equals("cleardir"))
                        {
                            clearDir_IfExists(GetAppPath(_instruction.AppPath, command.CommandParams));

                            progress_Install.Value++;
                            progress_Install.InvalidateVisual();
                        }
                    }
                }
            }

            if (_instruction.Files != null)
            {
                foreach (QuasalorLicApi_ProductInstallFile f in _instruction.Files)
                {
                    // A full install takes every file, while license-only mode takes just the
                    // "-lic-" entry.
                    if (!_licenseOnly || f.Id.Equals("-lic-"))
                    {
                        if (!_licenseOnly)
                        {
                            progress_Install.Value++;
                            progress_Install.InvalidateVisual();

                            // Lets the progress bar repaint between downloads without any pause.
                            doEvents(0);
                        }

                        // The folder is AppPath joined with the file's own Path under the
                        // application folder; the file name is checked separately because it could
                        // leave that folder.
                        string file_dir_target = GetAppPath(_instruction.AppPath, f.Path);
                        string file_path_target = Path.Combine(file_dir_target, f.Name);

                        ensureInsideAppPath(file_path_target);

                        createDir_IfNotExists(file_dir_target);

                        // An existing file is kept unless Replace is set, so only new or
                        // replaceable files are downloaded.
                        if (f.Replace || !File.Exists(file_path_target))
                        {
                            QuasalorLicApiResponse_GetProductInstallFile file = QuasalorLicWebServiceCaller.GetProductInstallFile(edt_DeviceId.Text, resp_Login.SessionId, productName, productVersion, _instruction.CompanyProductVersionId, f.Id);

                            if (file.Status.IsOk)
                            {
                                WriteAllBytes(file_path_target, file.File);
                            }
                            else
                            {
                                // A failed download stops the loop, and files already written stay
                                // on disk.
                                throw new Exception(file.Status.Status);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty parts are skipped, so "prod" plus "bin" under C:\App gives C:\App\prod\bin.
        /// Path.Combine drops earlier parts when a later one is rooted, which is why the result
        /// goes through ensureInsideAppPath.
        /// </summary>
        private string GetAppPath(string _addPath1, string _addPath2)
        {
            string path = QuasalorUtils.GetAppPath();

            if (!string.IsNullOrEmpty(_addPath1))
            {
                path = Path.Combine(path, _addPath1);
            }

            if (!string.IsNullOrEmpty(_addPath2))
            {
                path = Path.Combine(path, _addPath2);
            }

            return ensureInsideAppPath(path);
        }

        /// <summary>
        /// Both paths are made full with GetFullPath, which resolves ".." segments, and trailing
        /// separators are trimmed. The path is accepted if it equals the base or starts with the
        /// base plus a separator, ignoring case. The separator matters: C:\App2 starts with C:\App
        /// but not with C:\App\, so it is rejected. An empty application path falls back to the
        /// current directory. The input is returned unchanged.
        /// </summary>
        private static string ensureInsideAppPath(string _path)
        {
            string appPath = QuasalorUtils.GetAppPath();
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(appPath) ? "." : appPath).TrimEnd(separators);
            string fullPath = Path.GetFullPath(_path).TrimEnd(separators);

            if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Path outside the app folder: " + _path);
            }

            return _path;
        }

        private void clearDir_IfExists(string _dir_path)
        {
            // Uri.LocalPath turns the path into local form before it is checked and used.
            var _dir_path_URI = new Uri(_dir_path).LocalPath;

            ensureInsideAppPath(_dir_path_URI);

            // A missing folder is not an error. Only the files directly inside are deleted;
            // subfolders and their contents stay.
            if (Directory.Exists(_dir_path_URI))
            {
                foreach (string f in Directory.GetFiles(_dir_path_URI))
                {
                    File.Delete(f);
                }
            }
        }

        private void createDir_IfNotExists(string _dir_path)
        {
            var _dir_path_URI = new Uri(_dir_path).LocalPath;

            ensureInsideAppPath(_dir_path_URI);

            if (!Directory.Exists(_dir_path_URI))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(_dir_path_URI);
            }
        }

        public static void WriteAllBytes(string path, byte[] data)
        {
            // FileMode.Create makes a new file or truncates an existing one, and FileShare.None
            // keeps other handles out while writing.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
