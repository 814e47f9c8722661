/*
 * Renders map tiles for a given position, zoom and size into an off-screen bitmap. Init sets
 * process-wide provider settings once and starts the core's background loader. RequestImage points
 * the core at a location, tile progress is forwarded through TileLoaded and ImageLoaded, and
 * GetCurrentImage draws whatever tiles are loaded at that moment. VELVORATileImgProxy turns tile
 * streams into VELVORAImage objects, which GetCurrentImage relies on when drawing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using GMap.NET.Internals;
using GMap.NET.MapProviders;

namespace GMap.NET
{
	public class VELVORAImageLoader : IDisposable
	{
		public delegate void ImageLoadComplete(long ElapsedMilliseconds);
		/// <summary>
		/// Dispose releases both the decoded image and the inherited Data.
		/// </summary>
		protected class VELVORAImage : PureImage
		{
			public Image Img;
			public override void Dispose()
			{
				if (Img != null)
				{
					Img.Dispose();
					Img = null;
				}
				if (Data != null)
				{
					Data.Dispose();
					Data = null;
				}
			}
		}

		protected class VELVORATileImgProxy : PureImageProxy
		{
			public override PureImage FromStream(System.IO.Stream stream)
			{
				VELVORAImage i = new VELVORAImage
				{
					Img = Image.FromStream(stream)
				};
				return i;
			}

			/// <summary>
			/// Writes PNG first, then on failure rewinds and retries as JPEG; returns false when
			/// there is no image or both saves fail.
			/// </summary>
			public override bool Save(System.IO.Stream stream, PureImage image)
			{
				// Only images created by VELVORATileImgProxy are expected here; any other
				// PureImage makes i null.
				VELVORAImage i = image as VELVORAImage;
				bool bSuccess = true;
				if (i.Img != null)
				{
					try
					{
						i.Img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
					}
					catch
					{
						try
						{
							stream.Seek(0, System.IO.SeekOrigin.Begin);
							i.Img.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
						}
						catch
						{
							bSuccess = false;
						}
					}
				}
				else
				{
					bSuccess = false;
				}
				return bSuccess;
			}
		}

		internal readonly Core Core = new Core();
		/// <summary>
		/// Default attributes passed when a parent tile's sub-rectangle is drawn.
		/// </summary>
		protected readonly System.Drawing.Imaging.ImageAttributes TileFlipXYAttributes = new System.Drawing.Imaging.ImageAttributes();

		internal BackgroundWorker CoreThread;
		protected Bitmap m_oBitmap;
		protected bool m_bIsInitialized;

		public event VELVORAImageLoader.ImageLoadComplete ImageLoaded;
		public event ProgressChangedEventHandler TileLoaded;

		/// <summary>
		/// Only the first call has an effect, and it changes the language, image proxy and access
		/// mode shared by every map in the process; it always returns true.
		/// </summary>
		public bool Init()
		{
			if (!m_bIsInitialized)
			{
				GMap.NET.MapProviders.GMapProvider.Language = LanguageType.German;
				GMap.NET.MapProviders.GMapProvider.TileImageProxy = new VELVORATileImgProxy();
				GMaps.Instance.Mode = AccessMode.ServerAndCache;
				Core.Provider = GMapProviders.GoogleMap;
				Core.OnTileLoadComplete += new TileLoadComplete(OnImageLoadComplete);
				CoreThread = Core.OnMapOpen();
				CoreThread.ProgressChanged += new ProgressChangedEventHandler(OnTileLoadComplete);
				m_bIsInitialized = true;
			}
			return true;
		}

		/// <summary>
		/// Needs a prior Init, because CoreThread is only assigned there.
		/// </summary>
		public void Dispose()
		{
			Core.OnTileLoadComplete -= new TileLoadComplete(OnImageLoadComplete);
			CoreThread.ProgressChanged -= new ProgressChangedEventHandler(OnTileLoadComplete);
			Core.OnMapClose();
			Core.Dispose();
			if (m_oBitmap != null)
			{
				m_oBitmap.Dispose();
				m_oBitmap = null;
			}
			m_bIsInitialized = false;
		}

		public void Cancel()
		{
			Core.CancelAsyncTasks();
		}

		/// <summary>
		/// Maps each zoom from max(1, MinZoom) to MaxZoom to the ground resolution at latitude
		/// dLat. MaxZoom counts as 24 when unset, and an invalid provider yields no entries. For
		/// example, MinZoom 0 and MaxZoom 3 give keys 1, 2 and 3.
		/// </summary>
		public Dictionary<int, double> GetZoomLevels(GMapProvider oProvider, double dLat)
		{
			Dictionary<int, double> dictZoomLevels = new Dictionary<int, double>();
			if (oProvider == null) return dictZoomLevels;
			int minZoomLevel = Math.Max(1, oProvider.MinZoom);
			int maxZoomLevel = (oProvider.IsValid ? (oProvider.MaxZoom.HasValue ? oProvider.MaxZoom.Value : 24) : 0);
			for (int zoom = minZoomLevel; zoom <= maxZoomLevel; ++zoom)
			{
				double dResolution = oProvider.Projection.GetGroundResolution(zoom, dLat);
				dictZoomLevels.Add(zoom, dResolution);
			}
			return dictZoomLevels;
		}

		public void RequestImage(double dLat, double dLng, GMapProvider oProvider, int nZoom, Size szBmpSize)
		{
			// The core holds the empty provider while zoom, size and position are set and receives
			// oProvider only at the end; GetCurrentImage returns null while the empty provider is
			// set.
			Core.Provider = EmptyProvider.Instance;
			// Clamps nZoom to the provider's range, so 25 with MaxZoom 19 becomes 19.
			if (nZoom < oProvider.MinZoom)
				nZoom = oProvider.MinZoom;
			if (oProvider.MaxZoom.HasValue && nZoom > oProvider.MaxZoom)
				nZoom = oProvider.MaxZoom.Value;
			Core.Zoom = nZoom;
			Core.sizeOfMapArea = new GSize(szBmpSize.Width, szBmpSize.Height);
			Core.OnMapSizeChanged(szBmpSize.Width, szBmpSize.Height);
			Core.renderOffset = new GPoint(szBmpSize.Width / 2, szBmpSize.Height / 2);
			Core.Position = new PointLatLng(dLat, dLng);
			Core.Provider = oProvider;
		}

		/// <summary>
		/// Returns null while bounds are updating, before RequestImage or when drawing throws. The
		/// bitmap stays owned by this loader: the next call or Dispose disposes it, so a caller
		/// that needs it longer must copy it.
		/// </summary>
		public Bitmap GetCurrentImage()
		{
			if (Core.updatingBounds || Core.Provider == EmptyProvider.Instance || Core.Provider == null)
				return null;
			if (m_oBitmap != null)
			{
				m_oBitmap.Dispose();
				m_oBitmap = null;
			}

			m_oBitmap = new Bitmap(Core.Width, Core.Height);
			Graphics gOut = Graphics.FromImage(m_oBitmap);
			gOut.Clear(Color.White);
			// Both read locks stay held across the whole loop and are released in finally in
			// reverse order.
			Core.tileDrawingListLock.AcquireReaderLock();

			Core.Matrix.EnterReadLock();

			gOut.TranslateTransform(Core.renderOffset.X, Core.renderOffset.Y);
			try
			{
				foreach (DrawTile tile in Core.tileDrawingList)
				{
					Core.tileRect.Location = tile.PosPixel;
					Core.tileRect.OffsetNegative(Core.compensationOffset);
					bool haveTiles = false;
					Tile t = Core.Matrix.GetTileWithNoLock(Core.Zoom, tile.PosXY);
					if (t != Tile.Empty)
					{
						lock (t.Overlays)
						{
							// The foreach cast assumes every overlay was made by
							// VELVORATileImgProxy; any other PureImage type throws, which the
							// catch turns into a null result.
							foreach (VELVORAImageLoader.VELVORAImage img in t.Overlays)
							{
								if (img != null && img.Img != null)
								{
									if (!haveTiles)
										haveTiles = true;

									if (!img.IsParent)
									{
										gOut.DrawImage(img.Img, Core.tileRect.X, Core.tileRect.Y, Core.tileRectBearing.Width, Core.tileRectBearing.Height);
									}
									else
									{
										// For a parent tile, draws one cell (Xoff, Yoff) of an Ix
										// by Ix grid. A 256-pixel image with Ix 2, Xoff 1 and Yoff
										// 0 uses the source rectangle 128,0,128,128.
										var srcRect = new RectangleF((img.Xoff * (img.Img.Width / img.Ix)), (img.Yoff * (img.Img.Height / img.Ix)), (img.Img.Width / img.Ix), (img.Img.Height / img.Ix));
										var dstRect = new Rectangle((int)Core.tileRect.X, (int)Core.tileRect.Y, (int)Core.tileRect.Width, (int)Core.tileRect.Height);
										gOut.DrawImage(img.Img, dstRect, srcRect.X, srcRect.Y, srcRect.Width, srcRect.Height, GraphicsUnit.Pixel, TileFlipXYAttributes);
									}
								}
							}
						}
					}
				}
			}
			catch
			{
				if (m_oBitmap != null)
				{
					m_oBitmap.Dispose();
					m_oBitmap = null;
				}
			}
			finally
			{
				gOut.Dispose();
				Core.Matrix.LeaveReadLock();
				Core.tileDrawingListLock.ReleaseReaderLock();
			}

			return m_oBitmap;
		}

		protected void OnTileLoadComplete(object sender, ProgressChangedEventArgs e)
		{
			if (TileLoaded != null)
				TileLoaded(sender, e);
		}

		protected void OnImageLoadComplete(long ElapsedMilliseconds)
		{
			if (ImageLoaded != null)
				ImageLoaded(ElapsedMilliseconds);
		}
	}
}
