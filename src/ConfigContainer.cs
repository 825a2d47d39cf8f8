/*
 * Hosts a TrignoConfigControl bound to the supplied TPM inside a fixed dialog whose Close button
 * returns OK. The window is sized around the hosted control.
 */
using System;using System.Drawing;using System.Windows.Forms;using Base;using TPMSupport;
namespace TPMControlUtility{public class ConfigContainer:Form{
private TrignoConfigControl cc;
private System.ComponentModel.IContainer components;private Button CloseButton;public TPM tpm;public ConfigContainer(){InitializeComponent();
}public ConfigContainer(TPM tpm){InitializeComponent();cc=new TrignoConfigControl(tpm,true);cc.Location=new Point(12,12);cc.Name="trignoConfigControl1";cc.TabIndex=1;
// Width adds a 12-pixel margin on each side of the control placed at x=12. For example, a 420x350
// control with the 23-pixel button gives a 444x433 form.
Controls.Add(cc);Size=new Size(cc.Width+24,cc.Height+60+CloseButton.Height);}protected override void Dispose(bool disposing){if(disposing&&(components!=null))components.Dispose();base.Dispose(disposing);}private void InitializeComponent(){this.CloseButton=new System.Windows.Forms.Button();this.SuspendLayout();
this.CloseButton.Anchor=((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom|System.Windows.Forms.AnchorStyles.Right)));this.CloseButton.DialogResult=System.Windows.Forms.DialogResult.OK;this.CloseButton.Location=new System.Drawing.Point(357,380);this.CloseButton.Name="CloseButton";this.CloseButton.Size=new System.Drawing.Size(75,23);this.CloseButton.TabIndex=0;this.CloseButton.Text="Close";this.CloseButton.UseVisualStyleBackColor=true;
this.AutoScaleDimensions=new System.Drawing.SizeF(6F,13F);this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Font;this.ClientSize=new System.Drawing.Size(444,416);
this.ControlBox=false;this.Controls.Add(this.CloseButton);this.FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;this.Name="ConfigContainer";this.ShowInTaskbar=false;this.StartPosition=System.Windows.Forms.FormStartPosition.CenterParent;this.Text="Trigno Personal Monitor Configuration";this.ResumeLayout(false);
}}}
