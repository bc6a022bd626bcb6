/*
 * The main window keeps a grid of drop boxes whose size the user sets, fills the boxes from
 * dropped or chosen files, and writes them out as one joined image. The grid lives in arPictGrid_,
 * a two-dimensional array indexed [x, y], and ChangeSize rebuilds it whenever either spinner
 * changes. Boxes that still fit in the new grid are kept. Incoming files go to the first empty box
 * in row order through PopulateEmptyPicture. GenerateJoinedImage rereads each box's source file at
 * the typed tile size, and does not use the on-screen preview.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ImageJoiner
{
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Pixel size of each grid cell, used both to place the boxes and to size the form.
		/// </summary>
		private const int nBoxWidth_ = 205;
		private const int nBoxHeight_ = 154;

		private System.Windows.Forms.Label label1_;
		private System.Windows.Forms.Label label2_;
		private System.Windows.Forms.NumericUpDown ctlImagesWide_;
		private System.Windows.Forms.NumericUpDown ctlImagesHigh_;
		private System.Windows.Forms.Label label3_;
		private System.Windows.Forms.Label label4_;
		private System.Windows.Forms.TextBox txtImageWidth_;
		private System.Windows.Forms.TextBox txtImageHeight_;
		/// <summary>
		/// Boxes indexed [x, y]; stays null until the constructor calls ChangeSize.
		/// </summary>
		private System.Array arPictGrid_;
		private System.Windows.Forms.Button btnClear;
		private System.Windows.Forms.Button btnSave;
		private int nGridTop_;
		private int nGridLeft_;
		private int nMinFormWidth_;
		private int nMinFormHeight_;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem miFileExit;
		private System.Windows.Forms.MenuItem miFileCreate;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem miFileOpen;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			// Set the default Image Width and Height
			//
			Rectangle	rBounds = Screen.PrimaryScreen.Bounds;
			// Sets the default tile size to the primary screen resolution, replacing the
			// designer's text.
			txtImageWidth_.Text = rBounds.Width.ToString();
			txtImageHeight_.Text = rBounds.Height.ToString();

			// The grid starts 20 pixels below the second row of controls, at 48 + 16 + 20 = 84
			// down and 16 across.
			nGridTop_ = label2_.Location.Y + label2_.Height + 20;
			nGridLeft_ = label2_.Location.X;

			// Read before any grid is added, so ChangeSize never makes the form smaller than its
			// designer size.
			nMinFormWidth_ = Width;
			nMinFormHeight_ = Height;          

			AllowDrop = true;
			// The grid is laid out in fixed pixels, so the designer layout is kept unscaled.
			AutoScale = false;

			// Builds the starting grid from the spinners' designer values, which are two wide and
			// one high.
			ChangeSize();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.ctlImagesWide_ = new System.Windows.Forms.NumericUpDown();
			this.label1_ = new System.Windows.Forms.Label();
			this.ctlImagesHigh_ = new System.Windows.Forms.NumericUpDown();
			this.label2_ = new System.Windows.Forms.Label();
			this.label3_ = new System.Windows.Forms.Label();
			this.label4_ = new System.Windows.Forms.Label();
			this.txtImageWidth_ = new System.Windows.Forms.TextBox();
			this.txtImageHeight_ = new System.Windows.Forms.TextBox();
			this.btnClear = new System.Windows.Forms.Button();
			this.btnSave = new System.Windows.Forms.Button();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.miFileOpen = new System.Windows.Forms.MenuItem();
			this.miFileCreate = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.miFileExit = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.ctlImagesWide_)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.ctlImagesHigh_)).BeginInit();
			this.SuspendLayout();
			// 
			// ctlImagesWide_
			// 
			this.ctlImagesWide_.Location = new System.Drawing.Point(96, 16);
			this.ctlImagesWide_.Maximum = new System.Decimal(new int[] {
																		   4,
																		   0,
																		   0,
																		   0});
			this.ctlImagesWide_.Minimum = new System.Decimal(new int[] {
																		   1,
																		   0,
																		   0,
																		   0});
			this.ctlImagesWide_.Name = "ctlImagesWide_";
			this.ctlImagesWide_.ReadOnly = true;
			this.ctlImagesWide_.Size = new System.Drawing.Size(48, 20);
			this.ctlImagesWide_.TabIndex = 0;
			this.ctlImagesWide_.Value = new System.Decimal(new int[] {
																		 2,
																		 0,
																		 0,
																		 0});
			this.ctlImagesWide_.ValueChanged += new System.EventHandler(this.ctlImagesWide__ValueChanged);
			// 
			// label1_
			// 
			this.label1_.Location = new System.Drawing.Point(16, 16);
			this.label1_.Name = "label1_";
			this.label1_.Size = new System.Drawing.Size(72, 16);
			this.label1_.TabIndex = 1;
			this.label1_.Text = "Images Wide";
			this.label1_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// ctlImagesHigh_
			// 
			this.ctlImagesHigh_.Location = new System.Drawing.Point(96, 48);
			this.ctlImagesHigh_.Maximum = new System.Decimal(new int[] {
																		   4,
																		   0,
																		   0,
																		   0});
			this.ctlImagesHigh_.Minimum = new System.Decimal(new int[] {
																		   1,
																		   0,
																		   0,
																		   0});
			this.ctlImagesHigh_.Name = "ctlImagesHigh_";
			this.ctlImagesHigh_.ReadOnly = true;
			this.ctlImagesHigh_.Size = new System.Drawing.Size(48, 20);
			this.ctlImagesHigh_.TabIndex = 0;
			this.ctlImagesHigh_.Value = new System.Decimal(new int[] {
																		  1,
																		  0,
																		  0,
																		  0});
			this.ctlImagesHigh_.ValueChanged += new System.EventHandler(this.ctlImagesHigh__ValueChanged);
			// 
			// label2_
			// 
			this.label2_.Location = new System.Drawing.Point(16, 48);
			this.label2_.Name = "label2_";
			this.label2_.Size = new System.Drawing.Size(72, 16);
			this.label2_.TabIndex = 1;
			this.label2_.Text = "Images High";
			this.label2_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label3_
			// 
			this.label3_.Location = new System.Drawing.Point(184, 16);
			this.label3_.Name = "label3_";
			this.label3_.Size = new System.Drawing.Size(80, 16);
			this.label3_.TabIndex = 1;
			this.label3_.Text = "Image Width";
			this.label3_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label4_
			// 
			this.label4_.Location = new System.Drawing.Point(184, 48);
			this.label4_.Name = "label4_";
			this.label4_.Size = new System.Drawing.Size(80, 16);
			this.label4_.TabIndex = 1;
			this.label4_.Text = "Image Height";
			this.label4_.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// txtImageWidth_
			// 
			this.txtImageWidth_.Location = new System.Drawing.Point(264, 16);
			this.txtImageWidth_.Name = "txtImageWidth_";
			this.txtImageWidth_.Size = new System.Drawing.Size(72, 20);
			this.txtImageWidth_.TabIndex = 2;
			this.txtImageWidth_.Text = "800";
			// 
			// txtImageHeight_
			// 
			this.txtImageHeight_.Location = new System.Drawing.Point(264, 48);
			this.txtImageHeight_.Name = "txtImageHeight_";
			this.txtImageHeight_.Size = new System.Drawing.Size(72, 20);
			this.txtImageHeight_.TabIndex = 2;
			this.txtImageHeight_.Text = "600";
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(384, 16);
			this.btnClear.Name = "btnClear";
			this.btnClear.TabIndex = 3;
			this.btnClear.Text = "Clear";
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// btnSave
			// 
			this.btnSave.Location = new System.Drawing.Point(384, 48);
			this.btnSave.Name = "btnSave";
			this.btnSave.TabIndex = 4;
			this.btnSave.Text = "Create";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.miFileOpen,
																					  this.miFileCreate,
																					  this.menuItem3,
																					  this.miFileExit});
			this.menuItem1.Text = "File";
			// 
			// miFileOpen
			// 
			this.miFileOpen.Index = 0;
			this.miFileOpen.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.miFileOpen.Text = "Open Source Images";
			this.miFileOpen.Click += new System.EventHandler(this.miFileOpen_Click);
			// 
			// miFileCreate
			// 
			this.miFileCreate.Index = 1;
			this.miFileCreate.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.miFileCreate.Text = "Create Joined Image";
			this.miFileCreate.Click += new System.EventHandler(this.miFileCreate_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// miFileExit
			// 
			this.miFileExit.Index = 3;
			this.miFileExit.Text = "Exit\tAlt+F4";
			this.miFileExit.Click += new System.EventHandler(this.miFileExit_Click);
			// 
			// MainForm
			// 
			this.AcceptButton = this.btnSave;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(474, 82);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.btnSave,
																		  this.btnClear,
																		  this.txtImageWidth_,
																		  this.label1_,
																		  this.ctlImagesWide_,
																		  this.ctlImagesHigh_,
																		  this.label2_,
																		  this.label3_,
																		  this.label4_,
																		  this.txtImageHeight_});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.Text = "Image Joiner";
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
			((System.ComponentModel.ISupportInitialize)(this.ctlImagesWide_)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.ctlImagesHigh_)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void MainForm_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effect = DragDropEffects.Copy;
			else
				e.Effect = DragDropEffects.None;
		}

		private void MainForm_DragDrop(object sender, DragEventArgs e)
		{
			Cursor = Cursors.WaitCursor;

			try
			{
				Array arNames = (Array) e.Data.GetData(DataFormats.FileDrop);
				// Each dropped file takes the next empty box, and files left over once every box
				// is full go unused.
				for (int i=0; i < arNames.GetLength(0); i++)
				{
					string strFilename = (string) arNames.GetValue(i);
					PopulateEmptyPicture(strFilename);
				}
			}
			catch (Exception e2)
			{
				MessageBox.Show(e2.ToString());
			}

			Cursor = Cursors.Default;
		}

		private void PopulateEmptyPicture(string strFilename)
		{
			if (arPictGrid_ == null) return;

			// Scans row by row, left to right, and fills only the first empty box. Because
			// LoadPicture leaves a box empty when loading fails, the next file tries that same
			// box.
			for (int y=0; y < arPictGrid_.GetLength(1); y++)
			{
				for (int x=0; x < arPictGrid_.GetLength(0); x++)
				{
					DropPictureBox pictCurrent = (DropPictureBox) arPictGrid_.GetValue(x, y);
					if (pictCurrent != null && pictCurrent.IsEmpty())
					{
						pictCurrent.LoadPicture(strFilename);
						return;
					}
				}
			}
		}

		private void ctlImagesWide__ValueChanged(object sender, System.EventArgs e)
		{
			ChangeSize();
		}

		private void ctlImagesHigh__ValueChanged(object sender, System.EventArgs e)
		{
			ChangeSize();
		}

		private void ChangeSize()
		{
			int	cXSize = (int) ctlImagesWide_.Value;
			int	cYSize = (int) ctlImagesHigh_.Value;

			ChangeSize(cXSize, cYSize);
		}

		private void miFileOpen_Click(object sender, System.EventArgs e)
		{
			ChooseSourceImages();
		}

		private void miFileCreate_Click(object sender, System.EventArgs e)
		{
			GenerateJoinedImage();
		}

		private void miFileExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		private void btnSave_Click(object sender, System.EventArgs e)
		{
			GenerateJoinedImage();
		}

		private void btnClear_Click(object sender, System.EventArgs e)
		{
			ClearImages();
		}

		private void ClearImages()
		{
			if (arPictGrid_ != null)
			{
				for (int y=0; y < arPictGrid_.GetLength(1); y++)
				{
					for (int x=0; x < arPictGrid_.GetLength(0); x++)
					{
						DropPictureBox pictCurrent = (DropPictureBox) arPictGrid_.GetValue(x, y);
						pictCurrent.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Returns true when any cell has no file path.
		/// </summary>
		private bool HaveSomeEmpty()
		{
			int cXSize = arPictGrid_.GetLength(0);
			int cYSize = arPictGrid_.GetLength(1);
			bool bSomeEmpty = false;

			for (int x=0; x < cXSize; x++)
			{
				for (int y=0; y < cYSize; y++)
				{
					DropPictureBox pictCurrent = (DropPictureBox) arPictGrid_.GetValue(x, y);
					if (pictCurrent == null ||
						pictCurrent.GetImageFilename() == null)
					{
						bSomeEmpty = true;
					}
				}
			}

			return bSomeEmpty;	
		}

		private void ChooseSourceImages()
		{
			OpenFileDialog	dlgOpen = new OpenFileDialog();
			dlgOpen.Filter = "JPEG (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp|All files|*.*";
			dlgOpen.Multiselect = true;
			if (dlgOpen.ShowDialog() == DialogResult.OK)
			{
				// When every box is already full, all of them are cleared first so the new
				// selection starts again at the top-left. Otherwise the new files fill only the
				// gaps.
				if (!HaveSomeEmpty())
					ClearImages();

				Cursor = Cursors.WaitCursor;
				for (int i=0; i < dlgOpen.FileNames.Length; i++)
				{			
					string strFilename = dlgOpen.FileNames[i];
					PopulateEmptyPicture(strFilename);
				}

				Cursor = Cursors.Default;
			}
		}

		private void GenerateJoinedImage()
		{
			int cXSize = (int) ctlImagesWide_.Value;
			int cYSize = (int) ctlImagesHigh_.Value;

			// Confirmation is asked only when a cell is empty, and empty cells are simply not
			// drawn.
			bool bSomeEmpty = HaveSomeEmpty();
			if (bSomeEmpty &&
				MessageBox.Show("Some parts of the image will be empty.\r\nAre you sure you wish to continue?",
								"Incomplete Image",
								MessageBoxButtons.YesNo) != DialogResult.Yes)
			{
				return;
			}

			// Get the filename to save the generated image to
			SaveFileDialog	dlgSave = new SaveFileDialog();
			dlgSave.Filter = "JPEG (*.jpg)|*.jpg|Bitmap (*.bmp)|*.bmp|All files|*.*";
			if (dlgSave.ShowDialog() != DialogResult.OK) return;
			string strFilename = dlgSave.FileName;


			// Create the image and prepare to draw the source images onto it
			Cursor = Cursors.WaitCursor;
			int nImageWidth, nImageHeight;
			try
			{
				// A non-numeric size resets the cursor and stops before anything is written, even
				// though a target file has already been chosen.
				nImageWidth = int.Parse(txtImageWidth_.Text);
				nImageHeight = int.Parse(txtImageHeight_.Text);
			}
			catch (FormatException)
			{
				Cursor = Cursors.Default;
				MessageBox.Show("The image width and height must be whole numbers.",
								"Invalid image size");
				return;
			}
			// The output is the tile size times the grid count. For example, 800 x 600 tiles in a
			// 2 x 1 grid give a 1600 x 600 bitmap, and cell (1, 0) is drawn at (800, 0).
			Image image = new Bitmap(nImageWidth * cXSize, nImageHeight * cYSize);
			Graphics g = Graphics.FromImage(image);


			// Iterate thru the grid appending the images
			for (int x=0; x < cXSize; x++)
			{
				for (int y=0; y < cYSize; y++)
				{
					DropPictureBox pictCurrent = (DropPictureBox) arPictGrid_.GetValue(x, y);
					if (pictCurrent != null)
					{
						string strImageFilename = pictCurrent.GetImageFilename();
						if (strImageFilename != null)
						{
							// Each source is loaded again at the full tile size, so the output
							// does not depend on the small preview; the scaled copy is disposed
							// right after it is drawn.
							Image imageScaled = PictureTools.ScaleImage(nImageWidth, nImageHeight, strImageFilename);						
							g.DrawImage(imageScaled, x * nImageWidth, y * nImageHeight);
							imageScaled.Dispose();

						}
					}
				}
			}


			// Now save it
			if (strFilename.EndsWith(".jpg") || strFilename.EndsWith(".JPG"))
				PictureTools.ExportJPEG(image, strFilename);
			else if (strFilename.EndsWith(".bmp") || strFilename.EndsWith(".BMP"))
				image.Save(strFilename, System.Drawing.Imaging.ImageFormat.Bmp);
			else
				image.Save(strFilename);


			// Clean up
			g.Dispose();
			image.Dispose();
			Cursor = Cursors.Default;

		}

		/// <summary>
		/// Builds an array of the new size. Existing boxes whose cell still fits are moved into it
		/// and new cells get new boxes; then boxes outside the bounds are removed and disposed
		/// before the arrays are swapped. Going from 2 x 1 to 3 x 2 keeps (0,0) and (1,0) and adds
		/// four boxes, with box (2,1) placed at (16 + 410, 84 + 154) = (426, 238).
		/// </summary>
		private void ChangeSize(int cXSize, int cYSize)
		{
			Array arNewGrid = Array.CreateInstance(typeof(DropPictureBox),
													cXSize, cYSize);

			for (int y=0; y < cYSize; y++)
			{
				for (int x=0; x < cXSize; x++)
				{
					if (arPictGrid_ != null &&
						arPictGrid_.GetLength(0) > x &&
						arPictGrid_.GetLength(1) > y &&
						arPictGrid_.GetValue(x, y) != null)
					{
						arNewGrid.SetValue(arPictGrid_.GetValue(x, y), x, y);
					}
					else
					{
						DropPictureBox pictNew = new DropPictureBox();
						pictNew.BorderStyle = BorderStyle.FixedSingle;
						pictNew.Location = new Point(nGridLeft_ + (x * nBoxWidth_),
													 nGridTop_ + (y * nBoxHeight_));
						pictNew.Size = new Size(nBoxWidth_, nBoxHeight_);
						Controls.Add(pictNew);
						arNewGrid.SetValue(pictNew, x, y);
					}
				}
			}

			if (arPictGrid_ != null)
			{
				for (int y=0; y < arPictGrid_.GetLength(1); y++)
				{
					for (int x=0; x < arPictGrid_.GetLength(0); x++)
					{
						// These are exactly the cells that were not copied into arNewGrid.
						if (x >= cXSize || y >= cYSize)
						{
							DropPictureBox pictCurrent = (DropPictureBox)
										arPictGrid_.GetValue(x, y);
							Controls.Remove(pictCurrent);
							pictCurrent.Dispose();
						}
					}			
				}
			}

			arPictGrid_ = arNewGrid;

			// Fits the form around the grid plus margins, so three columns give 16 + 615 + 20 =
			// 651 pixels. Both sizes are raised to the starting size when smaller.
			int nNewWidth = nGridLeft_ + (cXSize * nBoxWidth_) + 20;
			int nNewHeight = nGridTop_ + (cYSize * nBoxHeight_) + 65;

			if (nNewWidth < nMinFormWidth_) nNewWidth = nMinFormWidth_;
			if (nNewHeight < nMinFormHeight_) nNewHeight = nMinFormHeight_;

			Width = nNewWidth;
			Height = nNewHeight;
		}
	}
}
