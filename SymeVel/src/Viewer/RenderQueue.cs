using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;

namespace SymeVel.Viewer;

/// <summary>
/// Everything rendered for the viewer happens here — on its own low-priority thread — never on the
/// WPF dispatcher. Requests are keyed by «owner + kind» so only the newest of each kind runs; the
/// finished bitmap is marshalled back through <c>req.Callback</c>.
///
/// An LRU keeps rendered bitmaps (≈230 MB) so scrolling back over pages shows finished pixels instantly.
/// </summary>
public sealed class RenderQueue : IDisposable
{
    /// <summary>Cache is keyed by source + page + the actual pixel size — never by the request's
    /// <see cref="RenderRequest.GenerationToken"/>, which is per-PageVisual / per-thumbnail and would
    /// make a "cross-page" cache useless. Different requests at the same effective size share a bitmap.</summary>
    private sealed record CacheEntry(
        (System.Guid SourceId, int SourceIndex, int Rotation, int Width, int Height) Key,
        BitmapSource Bitmap,
        long Bytes);

    private readonly object _lock = new();
    private readonly Dictionary<(object Owner, string Kind), RenderRequest> _pending = new();
    private readonly AutoResetEvent _signal = new(false);
    private readonly Thread _thread;
    private readonly Dispatcher _dispatcher;
    private volatile bool _disposed;

    /// <summary>
    /// The cache map and the LRU list hold the same nodes, and _cacheBytes is their total, so every
    /// add or remove must update all three together under _lock. The front of _lru is the most
    /// recently used entry.
    /// </summary>
    private readonly Dictionary<(System.Guid SourceId, int SourceIndex, int Rotation, int Width, int Height), LinkedListNode<CacheEntry>> _cache = new();
    private readonly LinkedList<CacheEntry> _lru = new();
    private long _cacheBytes;
    /// <summary>
    /// This counts 4 bytes per pixel. For example, a 1240×1754 page is 8,699,840 bytes (about 8.3
    /// MB), so roughly 26 such pages fit.
    /// </summary>
    private const long CacheLimit = 220L * 1024 * 1024;

    public RenderQueue(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // The thread is a background thread, so it never keeps the process alive at exit.
        _thread = new Thread(Worker) { IsBackground = true, Name = "SymeVel-Render", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    private static (System.Guid SourceId, int SourceIndex, int Rotation, int Width, int Height)? CacheKey(RenderRequest r)
    {
        // Region-only tiles / rasterisation-only requests (e.g. SourcePreviewWindow's lazy thumbs)
        // mustn't clobber each other → no caching there. But any "real" render of a source page —
        // thumbnails, the main viewer, the source preview, the print dialog — can hit a shared
        // bitmap because the (Id+Index+Rotation+W+H) tuple is the same.
        if (r.Region != null || r.Page.Source == null) return null;
        return (r.Page.Source.Id, r.Page.SourceIndex, r.Page.ExtraRotation, r.FullWidth, r.FullHeight);
    }

    public void Enqueue(RenderRequest r)
    {
        // First answer from the cache synchronously, so a freshly-built view shows the page
        // the instant it appears instead of blank-then-pop-in behind the async render. The
        // GenerationToken still guards stale callbacks if a newer render arrives in between.
        var key = CacheKey(r);
        if (key != null)
        {
            BitmapSource? cached;
            lock (_lock)
            {
                if (_cache.TryGetValue(key.Value, out var node))
                {
                    _lru.Remove(node); _lru.AddFirst(node);            // refresh LRU position
                    cached = node.Value.Bitmap;
                    // A cache hit supersedes a queued request of the same owner and kind. That
                    // request is cancelled and dropped so it can't deliver an older bitmap
                    // afterwards.
                    if (_pending.Remove((r.Owner, r.Kind), out var old)) old.Cancelled = true;
                }
                else cached = null;
            }
            // On a hit the callback runs synchronously on the caller's thread, not through the
            // dispatcher.
            if (cached != null) { r.Callback(cached); return; }
        }

        lock (_lock)
        {
            // Only one request per owner and kind is kept. The replaced one is flagged so its
            // dispatcher callback is skipped.
            if (_pending.TryGetValue((r.Owner, r.Kind), out var old)) old.Cancelled = true;
            _pending[(r.Owner, r.Kind)] = r;
        }
        _signal.Set();
    }

    /// <summary>Drop everything queued for an owner (its view was discarded).</summary>
    public void Cancel(object owner)
    {
        lock (_lock)
        {
            // ToList copies the keys first, because removing from _pending while enumerating it
            // would throw.
            foreach (var k in _pending.Keys.Where(k => k.Owner == owner).ToList())
            {
                _pending[k].Cancelled = true;
                _pending.Remove(k);
            }
        }
    }

    /// <summary>Invalidates the cache — used when a source is closed so stale images can't linger.</summary>
    public void ClearCache()
    {
        lock (_lock) { _cache.Clear(); _lru.Clear(); _cacheBytes = 0; }
    }

    private void Worker()
    {
        while (!_disposed)
        {
            // The 500 ms timeout bounds how long a set _disposed can go unnoticed while the thread
            // is idle.
            _signal.WaitOne(500);
            while (!_disposed)
            {
                RenderRequest? req;
                lock (_lock)
                {
                    // Lowest priority value runs first.
                    req = _pending.Values.OrderBy(p => p.Priority).FirstOrDefault();
                    if (req == null) break;
                    _pending.Remove((req.Owner, req.Kind));
                }
                if (req.Cancelled) continue;

                BitmapSource? bmp = null;
                // If rendering fails, bmp stays null and the callback still receives null.
                try { bmp = Render(req); } catch { /* leave the previous image in place */ }

                // Insert into the cache (if it would fit) before we hand it to the dispatcher,
                // so a follow-up Enqueue (e.g. QueueThumbnails after a fast Insert) sees the hit.
                if (bmp != null)
                {
                    var key = CacheKey(req);
                    if (key != null)
                    {
                        // This assumes Bgra32 at 4 bytes per pixel, computed in long so large
                        // sizes can't overflow int.
                        long bytes = (long)bmp.PixelWidth * bmp.PixelHeight * 4;
                        lock (_lock)
                        {
                            // If the same key was cached meanwhile, the existing entry is kept so
                            // its bytes aren't counted twice.
                            if (!_cache.ContainsKey(key.Value))
                            {
                                var node = _lru.AddFirst(new CacheEntry(key.Value, bmp, bytes));
                                _cache[key.Value] = node;
                                _cacheBytes += bytes;
                                // Eviction starts at the least-recently-used end. A single bitmap
                                // larger than the limit evicts everything, itself included.
                                while (_cacheBytes > CacheLimit && _lru.Last != null)
                                {
                                    var evict = _lru.Last.Value;
                                    _lru.RemoveLast();
                                    _cache.Remove(evict.Key);
                                    _cacheBytes -= evict.Bytes;
                                }
                            }
                        }
                    }
                }

                var captured = req;
                // Cancelled is checked again on the dispatcher, because a newer Enqueue or Cancel
                // can arrive while this callback waits in the dispatcher queue.
                _dispatcher.BeginInvoke(DispatcherPriority.Render,
                    new Action(() => { if (!captured.Cancelled) captured.Callback(bmp); }));
            }
        }
    }

    private static BitmapSource Render(RenderRequest r)
    {
        RenderedImage pixels;
        if (r.Page.Source == null)
        {
            // An orphan EditObject preview (legacy direct-add path); produce a white tile.
            int w = Math.Max(1, r.Region?.Width ?? Math.Min(r.FullWidth, 64));
            int h = Math.Max(1, r.Region?.Height ?? Math.Min(r.FullHeight, 64));
            var px = new byte[w * h * 4];
            Array.Fill<byte>(px, 255);
            pixels = new RenderedImage { Width = w, Height = h, Stride = w * 4, Pixels = px };
        }
        else
        {
            pixels = r.Page.Source.Renderer.Render(r.Page.SourceIndex, r.FullWidth, r.FullHeight, r.Page.ExtraRotation, r.Region, allowAnnotations: true);
        }

        // The rendered pixels go straight into a Bgra32 bitmap.
        var bmp = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, pixels.Pixels, pixels.Stride);
        // Freezing lets the dispatcher thread use a bitmap that was created on the render thread.
        bmp.Freeze();
        return bmp;
    }

    public void Dispose()
    {
        // The worker stops at its next loop check. A render already running still finishes and
        // posts its callback.
        _disposed = true;
        _signal.Set();
    }
}
