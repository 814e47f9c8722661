using System.Collections.Generic;
using System.Threading;

namespace GMap.NET.Internals
{
    /// <summary>
    /// The images of one tile, one for each overlay of the provider, bottom first.
    /// </summary>
    internal class Tile
    {
        public static readonly Tile Empty = new Tile();

        public readonly List<PureImage> Overlays = new List<PureImage>();
    }

    /// <summary>
    /// A tile of the view: its tile number and the pixel of its top-left corner.
    /// </summary>
    internal struct DrawTile
    {
        public GPoint PosXY;
        public GPoint PosPixel;
    }

    /// <summary>
    /// A reader/writer lock taken with the calls of the classic lock.
    /// </summary>
    internal class DrawingListLock : ReaderWriterLockSlim
    {
        public void AcquireReaderLock()
        {
            EnterReadLock();
        }

        public void ReleaseReaderLock()
        {
            ExitReadLock();
        }

        public void AcquireWriterLock()
        {
            EnterWriteLock();
        }

        public void ReleaseWriterLock()
        {
            ExitWriteLock();
        }
    }

    /// <summary>
    /// The loaded tiles by zoom and tile number. Readers that hold EnterReadLock use
    /// GetTileWithNoLock; writers lock themselves.
    /// </summary>
    internal class TileMatrix
    {
        private readonly Dictionary<int, Dictionary<GPoint, Tile>> m_levels = new Dictionary<int, Dictionary<GPoint, Tile>>();
        private readonly ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();

        public void EnterReadLock()
        {
            m_lock.EnterReadLock();
        }

        public void LeaveReadLock()
        {
            m_lock.ExitReadLock();
        }

        public Tile GetTileWithNoLock(int zoom, GPoint pos)
        {
            Dictionary<GPoint, Tile> level;
            Tile t;
            if (m_levels.TryGetValue(zoom, out level) && level.TryGetValue(pos, out t))
            {
                return t;
            }
            return Tile.Empty;
        }

        public bool Contains(int zoom, GPoint pos)
        {
            EnterReadLock();
            try
            {
                return GetTileWithNoLock(zoom, pos) != Tile.Empty;
            }
            finally
            {
                LeaveReadLock();
            }
        }

        public void SetTile(int zoom, GPoint pos, Tile t)
        {
            m_lock.EnterWriteLock();
            try
            {
                Dictionary<GPoint, Tile> level;
                if (!m_levels.TryGetValue(zoom, out level))
                {
                    m_levels[zoom] = level = new Dictionary<GPoint, Tile>();
                }
                Dispose(GetTileWithNoLock(zoom, pos));
                level[pos] = t;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Drops every tile that is not one of keep at zoom; with keep null, all.
        /// </summary>
        public void Clear(int zoom, HashSet<GPoint> keep)
        {
            m_lock.EnterWriteLock();
            try
            {
                foreach (KeyValuePair<int, Dictionary<GPoint, Tile>> level in m_levels)
                {
                    List<GPoint> drop = new List<GPoint>();
                    foreach (KeyValuePair<GPoint, Tile> t in level.Value)
                    {
                        if (keep == null || level.Key != zoom || !keep.Contains(t.Key))
                        {
                            Dispose(t.Value);
                            drop.Add(t.Key);
                        }
                    }
                    drop.ForEach(p => level.Value.Remove(p));
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        private static void Dispose(Tile t)
        {
            lock (t.Overlays)
            {
                t.Overlays.ForEach(img => img.Dispose());
                t.Overlays.Clear();
            }
        }
    }
}
