/*
 * Main window of the utility. On first show it makes sure a base is present, creates and
 * initializes the TPM, and starts the status control. When digital output is enabled in settings,
 * it also starts an SDK server and a 500 ms timer that polls the server's client list. Each tick
 * updates the remote label, the network icon and the Configure button. While no client is running,
 * it copies each sensor's gains and offsets from the server into the shared settings. Closing
 * stops the timer and status control and disconnects the TPM; extra system-menu items are handled
 * in WndProc.
 */
using System;using System.Net.Sockets;using System.Threading;using System.Windows.Forms;using Base;using TPMSupport;
namespace TPMControlUtility{public class TPMControlWindow:Form{private TrignoSdkServer sdkServer;private TPM tpm;private bool firstShow=true;public string version="2.6.9";private const int MNI_ABOUT=1001;private const int MNI_HELP=1002;private System.ComponentModel.IContainer components;private StatusControl mainControl;private Button CloseButton;private System.Windows.Forms.Timer timer1;private System.Windows.Forms.PictureBox pictureBox2;private Label labelRunning;private Button ConfigureButton;private System.Windows.Forms.PictureBox pictureBox1;
[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern int GetSystemMenu(int hwnd,int bRevert);
[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern int AppendMenu(int hMenu,int Flagsw,int IDNewItem,string lpNewItem);
/// <summary>
/// firstShow makes this setup run once. If no base is found and the dialog isn't accepted, Close
/// runs before tpm exists, so OnClosing takes its early return.
/// </summary>
public TPMControlWindow(){InitializeComponent();Text="TPM Control Utility "+version;SetupSystemMenu();}protected override void OnShown(EventArgs e){base.OnShown(e);if(!firstShow)return;firstShow=false;if(TPMComms.HipBaseComms.CountConnectedBases()<1){// We didn't find any connected bases
// The timer is enabled only inside this branch because timer1_Tick dereferences sdkServer, which
// exists only when digital output is enabled. The network icon stays disabled until a client
// connects.
if(new BasePresentDialog().ShowDialog()!=DialogResult.OK){Close();return;}}Sysout.MF=this;tpm=new TPM();tpm.DiasbleStatWin=true;tpm.Init(true,true);mainControl.tpm=tpm;mainControl.Start();if(WSSettingsManager.Get().Settings.EnableDigitalOutput){sdkServer=new TrignoSdkServer(tpm);sdkServer.version=version;pictureBox2.Image=TPMControlUtility.Properties.Resources.network_activity;pictureBox2.Enabled=false;timer1.Enabled=true;}WSSettings settings=WSSettingsManager.Get().Settings;tpm.SetDigitalIOPins(settings.DGMDigPin1,settings.DGMDigPin2);Utilities.Utilities.FlashWindow(Handle);Utilities.Utilities.SetForegroundWindow(Handle);}protected override void OnClosing(System.ComponentModel.CancelEventArgs e){if(tpm==null)return;timer1.Enabled=false;mainControl.Stop();tpm.Disconnect(true);base.OnClosing(e);}
private void CloseButton_Click(object sender,EventArgs e){Close();}private void timer1_Tick(object sender,EventArgs e){// has the # of connections changed?
// Label wording follows the count: 1 gives "Remote (1 user)" and 3 gives "Remote (3 users)".
if(sdkServer.configs.Count>0){if(sdkServer.configs.Count==1)labelRunning.Text="Remote ("+sdkServer.configs.Count+" user)";else labelRunning.Text="Remote ("+sdkServer.configs.Count+" users)";pictureBox2.Enabled=true;}else if(sdkServer.configs.Count==0){labelRunning.Text="Remote (0 users)";pictureBox2.Enabled=false;}else return;// has the status changed?
// Holds the configs lock while reading each client's running flag. isRunning becomes true if any
// connected client has running set.
Boolean isRunning=false;lock(sdkServer.configs){foreach(SdkConfigParams c in sdkServer.configs){isRunning=isRunning||c.running;}}if(isRunning){ConfigureButton.Enabled=false;
// Configure is disabled while any client is running and re-enabled once all have stopped; green
// means running and orange means idle.
labelRunning.BackColor=System.Drawing.Color.LimeGreen;}else{ConfigureButton.Enabled=true;labelRunning.BackColor=System.Drawing.Color.Orange;}// If they're not running, and the SDK client wants some different gain setting,
// then actually just execute that change
if(isRunning==false){// Note: the TPMSupport.TPM class handle checking to see if the sensor type is wrong, so don't check that here.
// The position of a sensor in tpm.sensors is its index into all eight settings arrays, so the
// third sensor writes index 2. Channel 0 feeds the HF arrays and channels 1–3 feed LF1–LF3. This
// runs on every idle tick, so the server's values overwrite these settings twice a second.
int sensorIndex=0;WSSettings s=WSSettingsManager.Get().Settings;foreach(Sensor sensor in tpm.sensors){s.HFChannelGain[sensorIndex]=sdkServer.GetSensorGain(sensorIndex,sensor.SensorType,0);s.LFChannel1Gain[sensorIndex]=sdkServer.GetSensorGain(sensorIndex,sensor.SensorType,1);s.LFChannel2Gain[sensorIndex]=sdkServer.GetSensorGain(sensorIndex,sensor.SensorType,2);s.LFChannel3Gain[sensorIndex]=sdkServer.GetSensorGain(sensorIndex,sensor.SensorType,3);s.HFChannelOffsets[sensorIndex]=sdkServer.GetSensorOffset(sensorIndex,sensor.SensorType,0);s.LFChannel1Offsets[sensorIndex]=sdkServer.GetSensorOffset(sensorIndex,sensor.SensorType,1);s.LFChannel2Offsets[sensorIndex]=sdkServer.GetSensorOffset(sensorIndex,sensor.SensorType,2);s.LFChannel3Offsets[sensorIndex]=sdkServer.GetSensorOffset(sensorIndex,sensor.SensorType,3);++sensorIndex;}
}}// from http://support.microsoft.com/kb/830033
/// <summary>
/// Called from the constructor. Reading Handle here creates the window handle before the form is
/// shown.
/// </summary>
private void SetupSystemMenu(){// Get a copy of the system menu
// A bRevert of 0 returns the form's current system menu for editing instead of restoring the
// default one.
int mySystemMenu=GetSystemMenu(this.Handle.ToInt32(),0);// Add separator
AppendMenu(mySystemMenu,0xA00,0,null);// Add custom menus
// These item IDs are the values WndProc compares against WParam.
AppendMenu(mySystemMenu,0,MNI_ABOUT,"About Trigno Personal Montior Control Utility...");AppendMenu(mySystemMenu,0,MNI_HELP,"Trigno Personal Montior Control Utility and SDK Help...");}protected override void WndProc(ref Message m){base.WndProc(ref m);// Check if a System menu command occured
// base.WndProc runs first, so normal handling still happens. Message 274 is WM_SYSCOMMAND, and its
// WParam carries the menu ID appended earlier. Help shows a message if ShowHelp throws. Configure
// opens a modal ConfigContainer for the same TPM and disposes it after it closes.
if(m.Msg==274)switch(m.WParam.ToInt32()){case MNI_ABOUT:// "About" menu item was clicked. Show the About dialog
System.Windows.Forms.MessageBox.Show("TPM Control Utility Version "+System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()+"\r\n\r\nCopyright Evrelix, Inc. 2010-2012","About",MessageBoxButtons.OK,MessageBoxIcon.Information);break;case MNI_HELP:// "Help" Menu item was clicked
try{System.Windows.Forms.Help.ShowHelp(this,"emgsdk.chm");}catch{System.Windows.Forms.MessageBox.Show("Sorry, but the help system is not available.");}break;}}private void ConfigureButton_Click(object sender,EventArgs e){using(ConfigContainer cc=new ConfigContainer(tpm))cc.ShowDialog();}protected override void Dispose(bool disposing){if(disposing&&(components!=null))components.Dispose();base.Dispose(disposing);}private void InitializeComponent(){this.components=new System.ComponentModel.Container();System.ComponentModel.ComponentResourceManager resources=new System.ComponentModel.ComponentResourceManager(typeof(TPMControlWindow));this.mainControl=new TPMSupport.StatusControl();this.CloseButton=new System.Windows.Forms.Button();this.timer1=new System.Windows.Forms.Timer(this.components);this.labelRunning=new System.Windows.Forms.Label();this.pictureBox1=new System.Windows.Forms.PictureBox();this.ConfigureButton=new System.Windows.Forms.Button();this.pictureBox2=new System.Windows.Forms.PictureBox();((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();this.SuspendLayout();
// 
// mainControl
// 
this.mainControl.Location=new System.Drawing.Point(5,55);this.mainControl.Name="mainControl";this.mainControl.Size=new System.Drawing.Size(453,429);this.mainControl.TabIndex=0;
// 
// CloseButton
// 
this.CloseButton.Location=new System.Drawing.Point(8,494);this.CloseButton.Name="CloseButton";this.CloseButton.Size=new System.Drawing.Size(72,36);this.CloseButton.TabIndex=4;this.CloseButton.Text="Close";this.CloseButton.UseVisualStyleBackColor=true;this.CloseButton.Click+=new System.EventHandler(this.CloseButton_Click);
// 
// timer1
// 
this.timer1.Interval=500;this.timer1.Tick+=new System.EventHandler(this.timer1_Tick);
// 
// labelRunning
// 
this.labelRunning.BackColor=System.Drawing.Color.Orange;this.labelRunning.Font=new System.Drawing.Font("Microsoft Sans Serif",12F,System.Drawing.FontStyle.Bold,System.Drawing.GraphicsUnit.Point,((byte)(0)));this.labelRunning.Location=new System.Drawing.Point(124,494);this.labelRunning.Name="labelRunning";this.labelRunning.Size=new System.Drawing.Size(215,36);this.labelRunning.TabIndex=12;this.labelRunning.Text="Stopped";this.labelRunning.TextAlign=System.Drawing.ContentAlignment.MiddleCenter;
// 
// pictureBox1
// 
this.pictureBox1.BackColor=System.Drawing.Color.Transparent;this.pictureBox1.Image=global::TPMControlUtility.Properties.Resources.banner;this.pictureBox1.Location=new System.Drawing.Point(8,12);this.pictureBox1.Name="pictureBox1";this.pictureBox1.Size=new System.Drawing.Size(447,29);this.pictureBox1.TabIndex=14;this.pictureBox1.TabStop=false;
// 
// ConfigureButton
// 
this.ConfigureButton.Image=global::TPMControlUtility.Properties.Resources.config;this.ConfigureButton.Location=new System.Drawing.Point(345,494);this.ConfigureButton.Name="ConfigureButton";this.ConfigureButton.Size=new System.Drawing.Size(110,36);this.ConfigureButton.TabIndex=13;this.ConfigureButton.Text="Configure";this.ConfigureButton.TextAlign=System.Drawing.ContentAlignment.MiddleRight;this.ConfigureButton.TextImageRelation=System.Windows.Forms.TextImageRelation.ImageBeforeText;this.ConfigureButton.UseVisualStyleBackColor=true;this.ConfigureButton.Click+=new System.EventHandler(this.ConfigureButton_Click);
// 
// pictureBox2
// 
this.pictureBox2.Image=global::TPMControlUtility.Properties.Resources.network_disconnect;this.pictureBox2.Location=new System.Drawing.Point(86,498);this.pictureBox2.Name="pictureBox2";this.pictureBox2.Size=new System.Drawing.Size(32,32);this.pictureBox2.TabIndex=11;this.pictureBox2.TabStop=false;
// 
// TPMControlWindow
// 
this.AutoScaleDimensions=new System.Drawing.SizeF(6F,13F);this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Font;this.ClientSize=new System.Drawing.Size(465,552);this.Controls.Add(this.pictureBox1);this.Controls.Add(this.ConfigureButton);this.Controls.Add(this.labelRunning);this.Controls.Add(this.pictureBox2);this.Controls.Add(this.CloseButton);this.Controls.Add(this.mainControl);this.FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;this.Icon=((System.Drawing.Icon)(resources.GetObject("$this.Icon")));this.MaximizeBox=false;this.Name="TPMControlWindow";this.StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;this.Text="TPM Control Utility";((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();this.ResumeLayout(false);
}}}
