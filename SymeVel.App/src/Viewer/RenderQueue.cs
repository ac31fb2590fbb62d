/*
 * Renders PDF pages to Avalonia bitmaps on one below-normal-priority background thread, and keeps
 * recent full-page results in an LRU cache bounded by bytes. Enqueue answers from the cache at
 * once when it can. Otherwise it parks the request in _pending, where a newer request for the same
 * owner and kind replaces the older one. The worker repeatedly takes the lowest Priority value and
 * renders pixels off the UI thread. It then posts to the UI thread, which builds the Bitmap,
 * caches it and runs the callback unless the request was cancelled meanwhile. _lock guards
 * _pending, _cache, _lru and _cacheBytes across caller, worker and UI threads.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SymeVel.Core.Pdfium;

namespace SymeVel.App.Viewer;

public sealed class RenderQueue : IDisposable
{
    private readonly Thread _thread;
    private volatile bool _disposed;
    private long _cacheBytes;
    private readonly long _cacheLimit;
    private readonly object _lock = new();
    /// <summary>
    /// Holds at most one waiting request per (owner, kind) pair; the worker removes a request from
    /// here when it starts it.
    /// </summary>
    private readonly Dictionary<(object Owner, string Kind), RenderRequest> _pending = new();
    private readonly AutoResetEvent _signal = new(false);
    /// <summary>
    /// Maps a key to its node in _lru, whose front is the most recently used entry, so lookups and
    /// moves to the front need no list search.
    /// </summary>
    private readonly Dictionary<(Guid Doc, int Page, int Rot, int W, int H), LinkedListNode<CacheEntry>> _cache = new();
    private readonly LinkedList<CacheEntry> _lru = new();

    private sealed record CacheEntry((Guid Doc, int Page, int Rot, int W, int H) Key, Bitmap Bitmap, long Bytes);

    public RenderQueue(long cacheLimitBytes = 220L * 1024 * 1024)
    {
        _cacheLimit = cacheLimitBytes;
        _thread = new Thread(Worker) { IsBackground = true, Name = "SymeVel-Render", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    /// <summary>
    /// Only whole-page renders of a page that has a source are cacheable. Region renders and blank
    /// pages return null and always go through the worker.
    /// </summary>
    private static (Guid Doc, int Page, int Rot, int W, int H)? CacheKey(RenderRequest r)
    {
        if (r.Region != null || r.Page.Source == null) return null;
        return (r.Page.Source.Id, r.Page.SourceIndex, r.Page.ExtraRotation, r.FullWidth, r.FullHeight);
    }

    public void Enqueue(RenderRequest r)
    {
        var key = CacheKey(r);
        if (key != null)
        {
            Bitmap? cached = null;
            lock (_lock)
            {
                // On a hit the entry moves to the front of _lru, so it is evicted last.
                if (_cache.TryGetValue(key.Value, out var node))
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    cached = node.Value.Bitmap;
                    // A pending (not yet started) equal request is now stale: its whole purpose was
                    // producing this cache entry. Swapping it back into its owner's RenderKeys would
                    // queue a second render (+ background quality pass) of identical pixels.
                    if (_pending.Remove((r.Owner, r.Kind), out var stale)) stale.Cancelled = true;
                }
            }
            // A cache hit runs the callback synchronously on the calling thread before Enqueue
            // returns, and the worker is not woken.
            if (cached != null) { r.Callback(cached); return; }
        }
        lock (_lock)
        {
            if (_pending.TryGetValue((r.Owner, r.Kind), out var prev)) prev.Cancelled = true;
            _pending[(r.Owner, r.Kind)] = r;
        }
        _signal.Set();
    }

    public void Cancel(object owner)
    {
        lock (_lock)
        {
            // Only requests still waiting are flagged and removed; a request the worker has
            // already taken is not reached here.
            foreach (var k in _pending.Keys.Where(k => k.Owner == owner).ToList())
            {
                _pending[k].Cancelled = true;
                _pending.Remove(k);
            }
        }
    }

    public void ClearCache()
    {
        lock (_lock)
        {
            _cache.Clear();
            _lru.Clear();
            _cacheBytes = 0;
        }
    }

    private void Worker()
    {
        while (!_disposed)
        {
            // The 500 ms timeout lets the loop re-check _disposed even when no signal arrives.
            _signal.WaitOne(500);
            while (!_disposed)
            {
                RenderRequest? req;
                lock (_lock)
                {
                    // The lowest Priority value is served first; ties go to whichever request the
                    // dictionary enumerates first.
                    req = _pending.Values.OrderBy(p => p.Priority).FirstOrDefault();
                    if (req != null) _pending.Remove((req.Owner, req.Kind));
                }
                if (req == null) break;
                if (req.Cancelled) continue;

                RenderedImage? img = null;
                // A render that throws leaves img null, so the callback still runs (unless
                // cancelled), with a null bitmap.
                try { img = RenderPixels(req); } catch { }
                var r = req;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The Bitmap is built and cached on the UI thread. The cache is filled even
                    // for a cancelled request, so its pixels can serve a later equal request.
                    var bmp = img == null ? null : ToBitmap(img);
                    if (bmp != null) AddToCache(r, bmp);
                    if (!r.Cancelled) r.Callback(bmp);
                }, Avalonia.Threading.DispatcherPriority.Render);
            }
        }
    }

    private void AddToCache(RenderRequest r, Bitmap bmp)
    {
        var key = CacheKey(r);
        if (key is not { } k) return;
        // Cost is counted as 4 bytes per pixel. A 1000 × 1400 page costs 5,600,000 bytes, so about
        // 41 such pages fit in the default 220 MiB (230,686,720 bytes).
        long bytes = (long)bmp.PixelSize.Width * bmp.PixelSize.Height * 4;
        lock (_lock)
        {
            // When an equal result is already cached, the new bitmap is not stored and the
            // existing entry keeps its place.
            if (_cache.ContainsKey(k)) return;
            var node = _lru.AddFirst(new CacheEntry(k, bmp, bytes));
            _cache[k] = node;
            _cacheBytes += bytes;
            // Evicts from the back until the total is within the limit. Because the new entry sits
            // at the front, it is removed itself only when it alone exceeds the limit.
            while (_cacheBytes > _cacheLimit && _lru.Last != null)
            {
                var last = _lru.Last.Value;
                _lru.RemoveLast();
                _cache.Remove(last.Key);
                _cacheBytes -= last.Bytes;
            }
        }
    }

    /// Synchronous render of a whole page.
    public static Bitmap RenderNow(Core.Model.PageEntry page, int width, int height)
    {
        // Runs on the caller's thread and bypasses the queue and the cache. Owner, Kind and the
        // no-op Callback only fill out the request; RenderPixels reads none of them.
        var img = RenderPixels(new RenderRequest { Page = page, FullWidth = width, FullHeight = height, Owner = page, Kind = "now", Callback = _ => { } });
        return ToBitmap(img);
    }

    private static RenderedImage RenderPixels(RenderRequest r)
    {
        RenderedImage img;
        if (r.Page.Source == null)
        {
            // Empty/new page: plain white.
            int w = Math.Max(1, r.Region?.Width ?? Math.Min(r.FullWidth, 64));
            int h = Math.Max(1, r.Region?.Height ?? Math.Min(r.FullHeight, 64));
            var px = new byte[w * h * 4];
            Array.Fill(px, (byte)255);
            img = new RenderedImage { Width = w, Height = h, Stride = w * 4, Pixels = px };
        }
        else
        {
            img = r.Page.Source.Renderer.Render(r.Page.SourceIndex, r.FullWidth, r.FullHeight,
                r.Page.ExtraRotation, r.Region);
        }
        // PDFium produces BGRA; Avalonia expects RGBA → swap R and B (no alpha needed).
        var p = img.Pixels;
        // The i + 3 bound stops before a trailing partial pixel, and the swap works in place on
        // the renderer's array.
        for (int i = 0; i + 3 < p.Length; i += 4)
            (p[i], p[i + 2]) = (p[i + 2], p[i]);
        return img;
    }

    private static Bitmap ToBitmap(RenderedImage img)
    {
        // Pinning keeps the array's address fixed while the Bitmap constructor reads from it;
        // finally releases the pin even if construction throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(img.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            return new Bitmap(PixelFormat.Rgba8888, AlphaFormat.Premul,
                handle.AddrOfPinnedObject(), new Avalonia.PixelSize(img.Width, img.Height), new Avalonia.Vector(96, 96), img.Stride);
        }
        finally
        {
            handle.Free();
        }
    }

    public void Dispose()
    {
        // Setting the flag and then signalling wakes a waiting worker, so both loops see _disposed
        // and the thread ends after any render in progress.
        _disposed = true;
        _signal.Set();
    }
}
