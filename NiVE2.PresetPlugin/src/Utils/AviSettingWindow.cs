/*
 * Dialog for VFW output settings. The codec label, RGB box and compressor chooser all write into
 * one copy of the setting. Opening the chooser first builds an uncompressed input header from the
 * frame size and RGB choice, so only matching compressors are offered. After a choice it keeps the
 * compressor options and the codec's state bytes, and it clears the session's handles and buffers
 * before storing them.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// VFW出力の圧縮設定画面
	/// </summary>
	/// <remarks>渡された設定の複製を編集し、OKで閉じたときだけSettingを使います</remarks>
	internal class AviSettingWindow : Form
	{
		/// <summary>出力画像のサイズ (圧縮形式の選択で入力形式に使う)</summary>
		private Size frameSize;
		/// <summary>編集中の設定</summary>
		private VfwSetting setting;

		private Label codecLabel;
		private Button codecButton;
		private CheckBox rgbBox;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// 設定画面を構築します
		/// </summary>
		/// <param name="hwnd">オーナーウィンドウのハンドル (ShowDialogがアクティブなウィンドウをオーナーにするので保持しません)</param>
		/// <param name="setting">現在の設定</param>
		/// <param name="size">出力画像のサイズ</param>
		public AviSettingWindow(IntPtr hwnd, VfwSetting setting, Size size)
		{
			this.frameSize = size;
			this.setting = (VfwSetting)setting.Clone();
			InitializeComponent();
			this.rgbBox.Checked = this.setting.ConvertRgb;
			ShowCodec();
		}

		/// <summary>
		/// 編集した設定を取得
		/// </summary>
		public VfwSetting Setting
		{
			get { return setting; }
		}

		/// <summary>
		/// 選択されている圧縮形式を表示します
		/// </summary>
		private void ShowCodec()
		{
			uint fcc = setting.CompVars.fccHandler;
			// The FOURCC is packed little-endian, so the first character is the low byte.
			string name = new string(new char[] {
				(char)(fcc & 0xff),
				(char)((fcc >> 8) & 0xff),
				(char)((fcc >> 16) & 0xff),
				(char)((fcc >> 24) & 0xff) });
			// An uncompressed choice is shown by name instead of as its bare four-character code.
			codecLabel.Text = name == "DIB " ? "非圧縮 (DIB)" : name;
		}

		private void rgbBox_CheckedChanged(object sender, EventArgs e)
		{
			setting.ConvertRgb = rgbBox.Checked;
		}

		private void codecButton_Click(object sender, EventArgs e)
		{
			// The compressors offered are those that accept the frames VfwOutput writes.
			BITMAPINFOHEADER bih = new BITMAPINFOHEADER();
			bih.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
			bih.biWidth = frameSize.Width;
			bih.biHeight = frameSize.Height;
			bih.biPlanes = 1;
			bih.biCompression = 0;
			// The RGB option gives 24-bit pixels and otherwise 32-bit, and the image size follows:
			// 640 x 480 at 24 bits is 921600 bytes.
			bih.biBitCount = (short)(setting.ConvertRgb ? 24 : 32);
			bih.biSizeImage = (uint)(frameSize.Width * frameSize.Height * (setting.ConvertRgb ? 3 : 4));

			// The stored settings preselect the compressor, quality, key frame and data rate.
			COMPVARS2 cv = setting.CompVars;
			// cbSize and the valid flag let the chooser read the stored compressor, and the zeroed
			// pointers stop it from treating stored values as live handles or buffers.
			cv.cbSize = Marshal.SizeOf(typeof(COMPVARS2));
			cv.dwFlags = AviUtils.ICMF_COMPVARS_VALID;
			cv.hic = IntPtr.Zero;
			cv.lpbiIn = IntPtr.Zero;
			cv.lpbiOut = IntPtr.Zero;
			cv.lpBitsOut = IntPtr.Zero;
			cv.lpBitsPrev = IntPtr.Zero;
			cv.lpState = IntPtr.Zero;
			cv.cbState = 0;

			// The settings window is the parent, as it is the modal window while this runs.
			if (!AviUtils.ICCompressorChoose(this.Handle, AviUtils.ICMF_CHOOSE_KEYFRAME | AviUtils.ICMF_CHOOSE_DATARATE, ref bih, IntPtr.Zero, ref cv, "圧縮の設定"))
			{
				// Cancelling the chooser leaves the edited setting unchanged.
				return;
			}

			// The codec state is saved so VfwOutput can hand it to the compressor as lpParms.
			byte[] state = new byte[0];
			if (cv.hic != IntPtr.Zero)
			{
				// Calling with no buffer returns the state size, and the second call fills a
				// buffer of that size. A size of 0 keeps the empty array.
				uint size = AviUtils.ICSendMessage(cv.hic, AviUtils.ICM_GETSTATE, null, 0);
				if (size > 0)
				{
					state = new byte[size];
					AviUtils.ICSendMessage(cv.hic, AviUtils.ICM_GETSTATE, state, size);
				}
			}
			// Frees the compressor and the buffers the chooser opened, so the state must be read
			// before this call.
			AviUtils.ICCompressorFree(ref cv);

			// Handles and buffers belong to this session only and are not kept in the setting.
			cv.hic = IntPtr.Zero;
			cv.lpbiIn = IntPtr.Zero;
			cv.lpbiOut = IntPtr.Zero;
			cv.lpBitsOut = IntPtr.Zero;
			cv.lpBitsPrev = IntPtr.Zero;
			cv.lpState = IntPtr.Zero;
			cv.cbState = 0;

			setting.CompVars = cv;
			setting.CompState = state;
			ShowCodec();
		}

		private void InitializeComponent()
		{
			Label codecTitle = new Label();
			this.codecLabel = new Label();
			this.codecButton = new Button();
			this.rgbBox = new CheckBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();

			codecTitle.AutoSize = true;
			codecTitle.Location = new Point(12, 17);
			codecTitle.Text = "圧縮形式";

			this.codecLabel.AutoSize = true;
			this.codecLabel.Location = new Point(80, 17);

			this.codecButton.Location = new Point(172, 12);
			this.codecButton.Size = new Size(100, 23);
			this.codecButton.TabIndex = 0;
			this.codecButton.Text = "圧縮の設定...";
			this.codecButton.Click += new EventHandler(this.codecButton_Click);

			this.rgbBox.AutoSize = true;
			this.rgbBox.Location = new Point(14, 46);
			this.rgbBox.Text = "RGB(24bit)に変換して出力";
			this.rgbBox.TabIndex = 1;
			this.rgbBox.CheckedChanged += new EventHandler(this.rgbBox_CheckedChanged);

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(116, 78);
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";

			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(197, 78);
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "キャンセル";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(284, 113);
			this.Controls.Add(codecTitle);
			this.Controls.Add(this.codecLabel);
			this.Controls.Add(this.codecButton);
			this.Controls.Add(this.rgbBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "AVI出力の設定";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
