/*
 * A picture box that accepts dropped files, shows a copy scaled to its own size and keeps that
 * file's path in Tag, so a null Tag marks the box as empty.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ImageJoiner
{
	public class DropPictureBox : PictureBox
	{
		public DropPictureBox()
		{
			AllowDrop = true;
			DragDrop += new DragEventHandler(this.OnDragDrop);
			DragEnter += new DragEventHandler(this.OnDragEnter);
		}

		private void OnDragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
				e.Effect = DragDropEffects.Copy;
			else
				e.Effect = DragDropEffects.None;            
		}

		private void OnDragDrop(object sender, DragEventArgs e)
		{
			try
			{
				// Only the first dropped file is loaded and the rest are ignored.
				Array arNames = (Array) e.Data.GetData(DataFormats.FileDrop);
				if (arNames.GetLength(0) >= 1)
				{
					string strFilename = (string) arNames.GetValue(0);
					LoadPicture(strFilename);
				}
			}
			catch (Exception e2)
			{
				MessageBox.Show(e2.ToString());
			}
		}

		public bool IsEmpty()
		{
			return (Tag == null);
		}

		public string GetImageFilename()
		{
			return((string) Tag);
		}

		public void LoadPicture(string strFilename)
		{
			try
			{
				Image imageOld = Image;
				// Tag changes only after scaling succeeds, so a file that cannot be read leaves
				// the previous picture and path in place.
				Image = PictureTools.ScaleImage(Width, Height, strFilename);
				Tag = strFilename;
				if (imageOld != null) imageOld.Dispose();
			}
			catch (ArgumentException)
			{
				MessageBox.Show("Unable to load '" + strFilename + "'",
								"Invalid image file format");
			}
		}

		public void Clear()
		{
			// The old image is disposed only after the control has let go of it.
			Image imageOld = Image;
			Tag = null;
			Image = null;
			if (imageOld != null) imageOld.Dispose();
		}
	}
}
