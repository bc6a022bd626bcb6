/*
 * Exercises MainForm through its live controls on one UI thread. Each test gets a fresh form and
 * its own temporary folder, writes single-colour bitmaps there with Picture, and feeds them in by
 * raising drag-drop events or through the file menu. Private state such as the tile grid is read
 * by reflection through Get and Tile. Any step that may open a dialog runs inside Answering, whose
 * timer answers the dialogs while that step waits on them and returns their captions, so a test
 * can assert which prompts appeared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageJoiner.Tests
{
	/// <summary>
	/// Drives MainForm as Main starts it: controls found by name, buttons and menu items pressed,
	/// drag-and-drop events raised with a file list and dialogs answered as a user would.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test writes its pictures to a folder
		/// of its own under the temp path.
		/// </summary>
		private readonly string strDir_ = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly MainForm form_ = new MainForm();

		public MainFormTests()
		{
			Directory.CreateDirectory(strDir_);
			// Show creates the window and raises Load, and DoEvents then drains the queued
			// messages, so each test starts from the form as it first appears.
			form_.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			form_.Dispose();
			Directory.Delete(strDir_, true);
		}

		[Fact]
		public void StartShowsTwoByOneEmptyTilesSizedFromTheScreen()
		{
			Array arGrid = Get<Array>("arPictGrid_");
			Assert.Equal(2, arGrid.GetLength(0));
			Assert.Equal(1, arGrid.GetLength(1));
			Assert.All(arGrid.Cast<DropPictureBox>(), tile => Assert.True(tile.IsEmpty() && tile.Parent == form_));
			Assert.Equal(Screen.PrimaryScreen.Bounds.Width.ToString(), form_.Controls["txtImageWidth_"].Text);
			Assert.Equal(Screen.PrimaryScreen.Bounds.Height.ToString(), form_.Controls["txtImageHeight_"].Text);
		}

		[Fact]
		public void GridSizeRebuildsTheGridKeepingTheTilesThatStillFit()
		{
			DropPictureBox first = Tile(0, 0);
			Drop(first, Picture(Color.Red));
			// With 3 columns and 2 rows, Tile(x, y) is expected at nGridLeft + x * 205, nGridTop +
			// y * 154. For example, Tile(2, 1) sits at nGridLeft + 410, nGridTop + 154, and the
			// form grows to nGridLeft + 615 + 20 wide.
			Spinner("ctlImagesHigh_").Value = 2;
			Spinner("ctlImagesWide_").Value = 3;

			int nGridLeft = Get<int>("nGridLeft_");
			int nGridTop = Get<int>("nGridTop_");
			for (int y=0; y < 2; y++)
				for (int x=0; x < 3; x++)
					Assert.Equal(new Rectangle(nGridLeft + x * 205, nGridTop + y * 154, 205, 154), Tile(x, y).Bounds);
			Assert.Same(first, Tile(0, 0));
			Assert.False(first.IsEmpty());
			Assert.Equal(new Size(nGridLeft + 3 * 205 + 20, nGridTop + 2 * 154 + 65), form_.Size);

			DropPictureBox last = Tile(2, 1);
			// Width is cut to 1 before height, so tile (2, 1) is dropped while the first tile is
			// kept as the same object.
			Spinner("ctlImagesWide_").Value = 1;
			Spinner("ctlImagesHigh_").Value = 1;
			Assert.Same(first, Tile(0, 0));
			Assert.Single(form_.Controls.OfType<DropPictureBox>());
			Assert.True(last.IsDisposed);
			// A grid narrower than the controls keeps the designer width.
			Assert.Equal(new Size(Get<int>("nMinFormWidth_"), nGridTop + 154 + 65), form_.Size);
		}

		[Fact]
		public void DroppingOnATileLoadsTheFirstFileIntoThatTile()
		{
			string strRed = Picture(Color.Red);
			// No answers are given, so any dialog would be cancelled and recorded. The empty
			// result shows that loading opened none, and only the first of the two files is used.
			Assert.Empty(Answering(() => Drop(Tile(1, 0), strRed, Picture(Color.Blue))));
			Assert.Equal(strRed, Tile(1, 0).GetImageFilename());
			// The loaded image is expected to be scaled to the tile rather than kept at the 40 by
			// 30 of the file.
			Assert.Equal(Tile(1, 0).Size, Tile(1, 0).Image.Size);
			Assert.True(Tile(0, 0).IsEmpty());
		}

		[Fact]
		public void DroppingOnTheFormFillsTheEmptyTilesRowByRow()
		{
			Spinner("ctlImagesHigh_").Value = 2;
			string[] arFiles = new Color[] { Color.Red, Color.Blue, Color.Lime, Color.Yellow, Color.White }.Select(Picture).ToArray();
			Drop(Tile(0, 0), arFiles[0]);

			// On a 2 by 2 grid with tile (0, 0) filled, the first three of the four files go to
			// (1, 0), (0, 1) and (1, 1) in row order. The fifth file finds no empty tile and
			// raises no dialog.
			Assert.Empty(Answering(() => Drop(form_, arFiles.Skip(1).ToArray())));
			Assert.Equal(arFiles[0], Tile(0, 0).GetImageFilename());
			Assert.Equal(arFiles[1], Tile(1, 0).GetImageFilename());
			Assert.Equal(arFiles[2], Tile(0, 1).GetImageFilename());
			Assert.Equal(arFiles[3], Tile(1, 1).GetImageFilename());
		}

		[Fact]
		public void OnlyAFileListIsAcceptedForDropping()
		{
			foreach (Control target in new Control[] { form_, Tile(0, 0) })
			{
				// Raise starts Effect at None, so Copy here can only have been set by the
				// drag-enter handler, and None below shows that text data was left alone.
				Assert.Equal(DragDropEffects.Copy, Raise(target, "OnDragEnter", new DataObject(DataFormats.FileDrop, new string[] { "a.bmp" })).Effect);
				Assert.Equal(DragDropEffects.None, Raise(target, "OnDragEnter", new DataObject(DataFormats.Text, "a.bmp")).Effect);
			}
		}

		[Fact]
		public void OpenFillsTheEmptyTilesAndReplacesAFullGrid()
		{
			MenuItem miOpen = Menu("Open Source Images");
			string strRed = Picture(Color.Red);
			string strBlue = Picture(Color.Blue);
			string strYellow = Picture(Color.Yellow);

			Assert.Single(Answering(miOpen.PerformClick, strRed));
			// Quoted names answer the file dialog with two files at once. Only one tile is still
			// empty, so blue fills (1, 0) and lime is left out.
			Answering(miOpen.PerformClick, "\"" + strBlue + "\" \"" + Picture(Color.Lime) + "\"");
			Assert.Equal(strRed, Tile(0, 0).GetImageFilename());
			Assert.Equal(strBlue, Tile(1, 0).GetImageFilename());

			// The grid is now full, so a single opened file replaces the grid: yellow lands in (0,
			// 0) and (1, 0) is emptied.
			Answering(miOpen.PerformClick, strYellow);
			Assert.Equal(strYellow, Tile(0, 0).GetImageFilename());
			Assert.True(Tile(1, 0).IsEmpty());
		}

		[Fact]
		public void CreateWithEmptyTilesAsksFirstAndStopsOnNo()
		{
			Button btnCreate = (Button) form_.Controls["btnSave"];
			string strJoined = Path.Combine(strDir_, "joined.png");
			// Answering No to the first prompt means no file dialog follows, so only that one
			// caption is seen.
			Assert.Equal(new string[] { "Incomplete Image" }, Answering(btnCreate.PerformClick, "No"));

			Drop(Tile(0, 0), Picture(Color.Red));
			SetTileSize(40, 30);
			// Yes, then the file name: two dialogs. With 40 by 30 tiles, (20, 15) is the centre of
			// the red tile and (60, 15) the centre of the empty one, which is expected to stay
			// fully transparent.
			Assert.Equal(2, Answering(btnCreate.PerformClick, "Yes", strJoined).Count);
			using (Bitmap joined = new Bitmap(strJoined))
			{
				Assert.Equal(Color.Red.ToArgb(), joined.GetPixel(20, 15).ToArgb());
				Assert.Equal(0, joined.GetPixel(60, 15).A);
			}
		}

		[Fact]
		public void CreateJoinsEachPictureAtItsPlace()
		{
			Spinner("ctlImagesHigh_").Value = 2;
			Color[] arColors = { Color.Red, Color.Blue, Color.Lime, Color.Yellow };
			Drop(form_, arColors.Select(Picture).ToArray());
			SetTileSize(40, 30);
			string strPng = Path.Combine(strDir_, "joined.png");
			string strJpg = Path.Combine(strDir_, "joined.jpg");

			Assert.Single(Answering(((Button) form_.Controls["btnSave"]).PerformClick, strPng));
			using (Bitmap joined = new Bitmap(strPng))
			{
				Assert.Equal(ImageFormat.Png, joined.RawFormat);
				Assert.Equal(new Size(80, 60), joined.Size);
				for (int i=0; i < 4; i++)
					Assert.Equal(arColors[i].ToArgb(), joined.GetPixel(20 + 40 * (i % 2), 15 + 30 * (i / 2)).ToArgb());
			}

			// The output format is expected to follow the extension chosen in the save dialog:
			// .png, .jpg or .bmp.
			Assert.Single(Answering(Menu("Create Joined Image").PerformClick, strJpg));
			byte[] arJpeg = File.ReadAllBytes(strJpg);
			// The first quantization table (marker FF DB) starts at 3 at quality 90, at 8 at the default 75.
			int nTable = Enumerable.Range(0, arJpeg.Length - 1).First(i => arJpeg[i] == 0xFF && arJpeg[i + 1] == 0xDB);
			Assert.Equal(3, arJpeg[nTable + 5]);
			using (Bitmap joined = new Bitmap(strJpg))
				Assert.Equal(ImageFormat.Jpeg, joined.RawFormat);

			string strBmp = Path.Combine(strDir_, "joined.bmp");
			Assert.Single(Answering(Menu("Create Joined Image").PerformClick, strBmp));
			using (Bitmap joined = new Bitmap(strBmp))
				Assert.Equal(ImageFormat.Bmp, joined.RawFormat);

			// A tile size that is not a number is reported and nothing is written.
			string strUnsized = Path.Combine(strDir_, "unsized.png");
			form_.Controls["txtImageWidth_"].Text = "";
			// The save dialog is answered first, then the message box with OK, so its caption is
			// the last one seen.
			Assert.Equal("Invalid image size", Answering(Menu("Create Joined Image").PerformClick, strUnsized, "OK").Last());
			Assert.False(File.Exists(strUnsized));
			Assert.Equal(Cursors.Default, form_.Cursor);
		}

		[Fact]
		public void ClearEmptiesEveryTile()
		{
			Drop(form_, Picture(Color.Red), Picture(Color.Blue));
			((Button) form_.Controls["btnClear"]).PerformClick();
			Assert.All(Get<Array>("arPictGrid_").Cast<DropPictureBox>(), tile => Assert.True(tile.IsEmpty() && tile.Image == null));
		}

		[Fact]
		public void AFileThatIsNotAPictureIsReportedAndLeavesTheTileEmpty()
		{
			string strText = Path.Combine(strDir_, "note.txt");
			File.WriteAllText(strText, "not a picture");
			Assert.Equal(new string[] { "Invalid image file format" }, Answering(() => Drop(Tile(0, 0), strText), "OK"));
			Assert.True(Tile(0, 0).IsEmpty());
			Assert.Null(Tile(0, 0).Image);
		}

		private T Get<T>(string strField)
		{
			// GetField returns null for an unknown name, so a misspelt field fails here with a
			// NullReferenceException rather than an assertion.
			return (T) typeof(MainForm).GetField(strField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form_);
		}

		private DropPictureBox Tile(int x, int y)
		{
			// The grid is indexed [column, row]: dimension 0 counts tiles across, as the start
			// test checks.
			return (DropPictureBox) Get<Array>("arPictGrid_").GetValue(x, y);
		}

		private NumericUpDown Spinner(string strName)
		{
			return (NumericUpDown) form_.Controls[strName];
		}

		private MenuItem Menu(string strText)
		{
			// Looks only in the first top-level menu and needs the exact item text, mnemonic
			// ampersands included.
			return form_.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().First(mi => mi.Text == strText);
		}

		private void SetTileSize(int nWidth, int nHeight)
		{
			form_.Controls["txtImageWidth_"].Text = nWidth.ToString();
			form_.Controls["txtImageHeight_"].Text = nHeight.ToString();
		}

		/// <summary>
		/// Writes a 40 by 30 picture of one colour, named after it.
		/// </summary>
		private string Picture(Color color)
		{
			// The file is named after the colour, so two calls with one colour write the same
			// file.
			string strFilename = Path.Combine(strDir_, color.Name + ".bmp");
			using (Bitmap bitmap = new Bitmap(40, 30))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
					g.Clear(color);
				bitmap.Save(strFilename, ImageFormat.Bmp);
			}
			return strFilename;
		}

		private static DragEventArgs Raise(Control target, string strMethod, IDataObject data)
		{
			// The arguments are key state 0, point (0, 0), allowed effect Copy and current effect
			// None.
			DragEventArgs args = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
			// OnDragEnter and OnDragDrop are protected, so they are called by reflection. Being
			// virtual, they reach any override and the attached event handlers.
			typeof(Control).GetMethod(strMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { args });
			return args;
		}

		private static void Drop(Control target, params string[] arFiles)
		{
			Raise(target, "OnDragDrop", new DataObject(DataFormats.FileDrop, arFiles));
		}

		private static IEnumerable<Control> AllControls(Control parent)
		{
			// Depth-first: each control comes before its children.
			return parent.Controls.Cast<Control>().SelectMany(c => new Control[] { c }.Concat(AllControls(c)));
		}

		/// <summary>
		/// Runs the action and answers, in turn, each dialog that it opens: a file dialog gets the
		/// answer typed as its file name, a message box has the button of that text pressed, and one
		/// beyond the answers is cancelled. Returns the captions of the dialogs seen.
		/// </summary>
		private static List<string> Answering(Action action, params string[] arAnswers)
		{
			// handled keeps a dialog from being answered again if it is still open on the next 50
			// ms tick.
			List<string> seen = new List<string>();
			List<Form> handled = new List<Form>();
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// Scans every open form in the application, which is why test parallelization is
				// turned off at the top of the file. ToArray snapshots the list before any button
				// press can close a form.
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !handled.Contains(f)).ToArray())
				{
					handled.Add(dialog);
					seen.Add(dialog.Text);
					// Dialogs beyond the answers are cancelled but still recorded. For example,
					// one answer and two dialogs gives two captions, with the second cancelled.
					if (seen.Count > arAnswers.Length)
					{
						dialog.DialogResult = DialogResult.Cancel;
						continue;
					}
					string strAnswer = arAnswers[seen.Count - 1];
					ComboBox fileName = AllControls(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
					if (fileName != null)
						fileName.Text = strAnswer;
					// A dialog with an editable file-name box is confirmed through its
					// AcceptButton. Otherwise, the button whose text without & matches the answer
					// is pressed, and a missing match throws from First.
					AllControls(dialog).OfType<Button>().First(b => fileName != null ? b == dialog.AcceptButton : b.Text.Replace("&", "") == strAnswer).PerformClick();
				}
			};
			timer.Start();
			try
			{
				action();
			}
			finally
			{
				// Disposing the timer stops it from answering dialogs opened later by other tests.
				timer.Dispose();
			}
			return seen;
		}
	}
}
