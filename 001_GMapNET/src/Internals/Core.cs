/*
 * Runs the tile engine of a map view. Setting Provider, Zoom, Position or the map size calls
 * UpdateView, which works out the tiles covering the view, publishes them to tileDrawingList,
 * trims Matrix to them and queues a load for each. Four loader threads take tasks from the shared
 * queue under m_sync, fetch each overlay's image through GMaps or from a lower zoom's tile, store
 * the result in Matrix and report progress through the worker. A generation counter ties tasks to
 * the view they were queued for, so only loads of the latest view count down to
 * OnTileLoadComplete. Nothing loads until OnMapOpen runs, and OnMapClose stops and joins the
 * threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using GMap.NET.MapProviders;

namespace GMap.NET
{
    /// <summary>
    /// Raised when every tile of the current view is loaded.
    /// </summary>
    public delegate void TileLoadComplete(long ElapsedMilliseconds);
}

namespace GMap.NET.Internals
{
    /// <summary>
    /// The tile engine of a map view: once opened, each change of provider, zoom, position or size
    /// rebuilds the list of tiles that cover Width x Height around Position and loads the missing
    /// ones on background threads.
    /// </summary>
    internal class Core : IDisposable
    {
        /// <summary>
        /// Number of loader threads OnMapOpen starts; they share one queue and take tasks in turn.
        /// </summary>
        private const int LoaderCount = 4;

        /// <summary>
        /// How many zooms down a missing tile is looked for in a lower zoom's tile.
        /// </summary>
        private const int ParentLevels = 4;

        /// <summary>
        /// One tile to load, with the provider and zoom captured at queue time, so a load that ends
        /// after a switch can be told apart from a current one.
        /// </summary>
        private struct LoadTask
        {
            public GMapProvider Provider;
            public GPoint Pos;
            public int Zoom;
            /// <summary>
            /// Compared with m_generation when the load ends; only tasks of the current generation
            /// count down m_pending.
            /// </summary>
            public int Generation;
        }

        public readonly TileMatrix Matrix = new TileMatrix();
        public readonly List<DrawTile> tileDrawingList = new List<DrawTile>();
        /// <summary>
        /// UpdateView replaces the list's content under the writer lock, so a reader holding the
        /// reader lock never sees it half rebuilt.
        /// </summary>
        public readonly DrawingListLock tileDrawingListLock = new DrawingListLock();

        public GSize sizeOfMapArea;
        /// <summary>
        /// The bitmap point of Position.
        /// </summary>
        public GPoint renderOffset;
        /// <summary>
        /// The pixel of Position at Zoom.
        /// </summary>
        public GPoint compensationOffset;
        /// <summary>
        /// Set in UpdateView to one tile's size at the origin; tileRectBearing starts as a copy of
        /// it.
        /// </summary>
        public GRect tileRect;
        public GRect tileRectBearing;
        /// <summary>
        /// True while UpdateView runs and reset in a finally even if it throws; volatile so other
        /// threads read the latest value without a lock.
        /// </summary>
        public volatile bool updatingBounds;

        public event TileLoadComplete OnTileLoadComplete;

        /// <summary>
        /// Guards the task queue, the generation, the pending count and the provider switch, and is
        /// the monitor the loaders wait on and are pulsed through.
        /// </summary>
        private readonly object m_sync = new object();
        private readonly Queue<LoadTask> m_tasks = new Queue<LoadTask>();
        private readonly List<Thread> m_loaders = new List<Thread>();
        private readonly Stopwatch m_watch = new Stopwatch();
        /// <summary>
        /// Left unset while the map is open; the worker's DoWork blocks on it, so the worker stays
        /// busy until OnMapClose sets it.
        /// </summary>
        private readonly ManualResetEvent m_closed = new ManualResetEvent(false);
        private BackgroundWorker m_worker;
        private int m_generation;
        /// <summary>
        /// Loads of the current generation not yet finished; the one that brings it to 0 raises
        /// OnTileLoadComplete.
        /// </summary>
        private int m_pending;
        private bool m_open;

        private GMapProvider m_provider;
        private int m_zoom;
        private PointLatLng m_position;

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>
        /// A provider is initialized the first time it is set; a new provider drops the tiles of
        /// the last one.
        /// </summary>
        public GMapProvider Provider
        {
            get { return m_provider; }
            set
            {
                // Setting the same provider again returns here, so its loaded tiles are kept.
                if (value == m_provider)
                {
                    return;
                }
                // The flag lives on the shared provider object, so OnInitialized runs once for it
                // however many Cores are given it.
                if (value != null && !value.IsInitialized)
                {
                    value.OnInitialized();
                    value.IsInitialized = true;
                }
                // Switching under m_sync means a loader checking task.Provider against m_provider
                // afterwards discards results of the old provider, and the new generation stops
                // old tasks from counting down m_pending.
                lock (m_sync)
                {
                    m_provider = value;
                    m_generation++;
                    m_tasks.Clear();
                }
                // A null keep drops every tile at every zoom.
                Matrix.Clear(0, null);
                UpdateView();
            }
        }

        public int Zoom
        {
            get { return m_zoom; }
            set
            {
                // Only a real change rebuilds the view, whereas Position rebuilds on every set.
                if (value != m_zoom)
                {
                    m_zoom = value;
                    UpdateView();
                }
            }
        }

        public PointLatLng Position
        {
            get { return m_position; }
            set
            {
                m_position = value;
                UpdateView();
            }
        }

        /// <summary>
        /// Width and Height bound the view in pixels; either at 0 leaves the view with no tiles.
        /// </summary>
        public void OnMapSizeChanged(int width, int height)
        {
            Width = width;
            Height = height;
            UpdateView();
        }

        /// <summary>
        /// Starts the loading threads. ProgressChanged of the worker returned is raised for each
        /// tile loaded.
        /// </summary>
        public BackgroundWorker OnMapOpen()
        {
            // A second call while open starts nothing and returns the same worker.
            if (!m_open)
            {
                m_open = true;
                m_closed.Reset();
                m_worker = new BackgroundWorker { WorkerReportsProgress = true };
                // DoWork only waits, keeping the worker running for as long as the map is open.
                m_worker.DoWork += (s, e) => m_closed.WaitOne();
                m_worker.RunWorkerAsync();
                for (int i = 0; i < LoaderCount; i++)
                {
                    Thread t = new Thread(Load) { IsBackground = true, Name = "GMap.NET tile loader " + i };
                    m_loaders.Add(t);
                    t.Start();
                }
                // Builds the first view now, since every set made before opening returned early in
                // UpdateView.
                UpdateView();
            }
            return m_worker;
        }

        public void OnMapClose()
        {
            // Clearing and pulsing under m_sync wakes each waiting loader, which sees m_open false
            // and returns; a loader busy with a tile returns at its next pass.
            lock (m_sync)
            {
                m_open = false;
                m_tasks.Clear();
                Monitor.PulseAll(m_sync);
            }
            // Joins before setting m_closed, so the worker is released only once no loader can
            // report progress any more.
            m_loaders.ForEach(t => t.Join());
            m_loaders.Clear();
            m_closed.Set();
        }

        /// <summary>
        /// Drops the loads that have not started yet.
        /// </summary>
        public void CancelAsyncTasks()
        {
            lock (m_sync)
            {
                m_tasks.Clear();
            }
        }

        public void Dispose()
        {
            if (m_open)
            {
                OnMapClose();
            }
            Matrix.Clear(0, null);
        }

        /// <summary>
        /// Lists the tiles of the view and queues their loads, for a new generation: loads of an
        /// earlier one are dropped and no longer complete anything.
        /// </summary>
        private void UpdateView()
        {
            // Read once so the whole rebuild and every task it queues use one provider.
            GMapProvider provider = m_provider;
            if (!m_open || provider == null)
            {
                return;
            }
            updatingBounds = true;
            try
            {
                Projections.PureProjection proj = provider.Projection;
                int zoom = m_zoom;
                compensationOffset = proj.FromLatLngToPixel(m_position, zoom);
                tileRect = new GRect(0, 0, proj.TileSize.Width, proj.TileSize.Height);
                tileRectBearing = tileRect;
                Debugging.CenterTile = proj.FromPixelToTileXY(compensationOffset);

                // The view spans from Position's pixel minus renderOffset to Width-1 and Height-1
                // pixels further, e.g. compensationOffset (1000, 1000), renderOffset (400, 300)
                // and an 800 by 600 view give topLeft (600, 700) and bottomRight (1399, 1299).
                GPoint topLeft = compensationOffset;
                topLeft.Offset(-renderOffset.X, -renderOffset.Y);
                GPoint bottomRight = topLeft;
                bottomRight.Offset(Width - 1, Height - 1);
                GPoint min = proj.FromPixelToTileXY(topLeft);
                GPoint max = proj.FromPixelToTileXY(bottomRight);
                // Tile numbers are clamped to the projection's tile matrix at this zoom, so no
                // task asks for a tile outside its grid.
                GSize matrixMin = proj.GetTileMatrixMinXY(zoom);
                GSize matrixMax = proj.GetTileMatrixMaxXY(zoom);

                List<DrawTile> tiles = new List<DrawTile>();
                HashSet<GPoint> keep = new HashSet<GPoint>();
                // The empty provider or a zero-size view yields no tiles, which still empties the
                // drawing list, drops every tile from Matrix and sets m_pending to 0, so
                // OnTileLoadComplete is not raised.
                if (provider != EmptyProvider.Instance && Width > 0 && Height > 0)
                {
                    for (long x = Math.Max(min.X, matrixMin.Width); x <= Math.Min(max.X, matrixMax.Width); x++)
                    {
                        for (long y = Math.Max(min.Y, matrixMin.Height); y <= Math.Min(max.Y, matrixMax.Height); y++)
                        {
                            GPoint pos = new GPoint(x, y);
                            tiles.Add(new DrawTile { PosXY = pos, PosPixel = proj.FromTileXYToPixel(pos) });
                            keep.Add(pos);
                        }
                    }
                }

                tileDrawingListLock.AcquireWriterLock();
                try
                {
                    tileDrawingList.Clear();
                    tileDrawingList.AddRange(tiles);
                }
                finally
                {
                    tileDrawingListLock.ReleaseWriterLock();
                }
                // Drops tiles of other zooms and those now out of view; tiles still in view stay,
                // and Load then skips fetching them.
                Matrix.Clear(zoom, keep);

                lock (m_sync)
                {
                    // Tasks still running from the last view finish, but with the new generation
                    // they no longer count down m_pending.
                    m_generation++;
                    m_tasks.Clear();
                    m_pending = tiles.Count;
                    // Times this view from queueing until its last load ends.
                    m_watch.Restart();
                    foreach (DrawTile t in tiles)
                    {
                        m_tasks.Enqueue(new LoadTask { Provider = provider, Pos = t.PosXY, Zoom = zoom, Generation = m_generation });
                    }
                    // Wakes every loader waiting on an empty queue.
                    Monitor.PulseAll(m_sync);
                }
            }
            finally
            {
                updatingBounds = false;
            }
        }

        private void Load()
        {
            while (true)
            {
                LoadTask task;
                lock (m_sync)
                {
                    // A loop rather than one Wait, since another loader may have taken the task,
                    // or the map closed, before this one woke.
                    while (m_open && m_tasks.Count == 0)
                    {
                        Monitor.Wait(m_sync);
                    }
                    if (!m_open)
                    {
                        return;
                    }
                    task = m_tasks.Dequeue();
                }

                // A tile already in Matrix, such as one kept from the last view, is not fetched
                // again but still counts toward completion.
                if (!Matrix.Contains(task.Zoom, task.Pos))
                {
                    Tile t = new Tile();
                    // One image per overlay, in order; an overlay with no image even from a lower
                    // zoom is left out, so Overlays can be shorter than the provider's list.
                    foreach (GMapProvider overlay in task.Provider.Overlays)
                    {
                        PureImage img = GetImage(overlay, task.Pos, task.Zoom);
                        if (img != null)
                        {
                            t.Overlays.Add(img);
                        }
                    }
                    bool loaded;
                    lock (m_sync)
                    {
                        // Stored only if the provider is still current and at least one overlay
                        // gave an image; doing this under m_sync keeps a provider switch from
                        // slipping between the check and the store.
                        loaded = task.Provider == m_provider && t.Overlays.Count > 0;
                        if (loaded)
                        {
                            Matrix.SetTile(task.Zoom, task.Pos, t);
                        }
                    }
                    if (loaded)
                    {
                        m_worker.ReportProgress(0);
                    }
                }

                long elapsed = -1;
                lock (m_sync)
                {
                    // Only the task that brings the current generation's count to 0 reads the
                    // time, so the event fires once per view; stale tasks skip the decrement.
                    if (task.Generation == m_generation && --m_pending == 0)
                    {
                        elapsed = m_watch.ElapsedMilliseconds;
                    }
                }
                // Raised outside the lock, on this loader thread.
                if (elapsed >= 0 && OnTileLoadComplete != null)
                {
                    OnTileLoadComplete(elapsed);
                }
            }
        }

        /// <summary>
        /// The tile from GMaps, else the slice of a lower zoom's tile that covers it.
        /// </summary>
        private static PureImage GetImage(GMapProvider provider, GPoint pos, int zoom)
        {
            Exception ex;
            // The exception from GMaps is ignored; a failed or missing tile just falls through to
            // the search in lower zooms.
            PureImage img = GMaps.Instance.GetImageFrom(provider, pos, zoom, out ex);
            // Tries up to ParentLevels lower zooms, never below MinZoom. E.g. pos (13, 6) at zoom
            // 10 with up 2 asks for tile (3, 1) at zoom 8; Ix is 4, so the tile is the slice at
            // Xoff 1, Yoff 2 of a 4 by 4 grid of that parent.
            for (int up = 1; img == null && up <= ParentLevels && zoom - up >= provider.MinZoom; up++)
            {
                img = GMaps.Instance.GetImageFrom(provider, new GPoint(pos.X >> up, pos.Y >> up), zoom - up, out ex);
                if (img != null)
                {
                    img.IsParent = true;
                    img.Ix = 1L << up;
                    img.Xoff = pos.X & (img.Ix - 1);
                    img.Yoff = pos.Y & (img.Ix - 1);
                }
            }
            return img;
        }
    }
}
