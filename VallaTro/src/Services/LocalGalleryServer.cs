/*
 * Serves a photo gallery from one folder over HTTP on the local network, using HttpListener. Start
 * tries address bindings from broadest to narrowest and keeps the first that works. A background
 * thread then accepts connections and hands each request to a thread-pool task, which routes it to
 * the HTML page, the JSON photo list or a single image file. The page polls the list endpoint and
 * watches a version number that Start and UpdateGalleryPath raise whenever the folder or event
 * name changes, so open browsers redraw when the event switches. The listener, running flag,
 * folder path and event name are shared by the caller's thread, the accept thread and the request
 * tasks.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace VallaTro.Services
{
    /// <summary>
    /// Lightweight HTTP server for local network gallery viewing (no internet required)
    /// </summary>
    public class LocalGalleryServer
    {
        /// <summary>
        /// Created anew for each binding attempt in Start, and set back to null after a failed
        /// attempt or by Stop.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Stop does not wait for this thread; the thread ends once _isRunning is false or the
        /// listener stops.
        /// </summary>
        private Thread? _listenerThread;
        /// <summary>
        /// Read by request tasks on every request, so a change made by UpdateGalleryPath shows from
        /// the next request on.
        /// </summary>
        private string _galleryPath = "";
        /// <summary>
        /// Written into the page title and sent percent-escaped in the X-Gallery-Name header, so
        /// pages already open can retitle themselves.
        /// </summary>
        private string _eventName = "";
        /// <summary>
        /// Fixed at construction; all three binding attempts in Start use it.
        /// </summary>
        private int _port;
        /// <summary>
        /// Set only after a binding succeeds and cleared first thing in Stop; the accept loop tests
        /// it on each pass.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Raised with Interlocked in Start and UpdateGalleryPath and read with Interlocked.Read by
        /// request tasks. It starts at 1, so the first Start makes it 2. It appears as the ?v=
        /// query on every photo URL and in the X-Gallery-Version header, so a browser treats an
        /// image from a new event as a new URL even if the file name repeats.
        /// </summary>
        private long _galleryVersion = 1;

        /// <summary>
        /// False after a Start that could not bind any address, and after Stop.
        /// </summary>
        public bool IsRunning => _isRunning;
        /// <summary>
        /// Built fresh on each read from GetLocalIPAddress and _port, independent of which binding
        /// strategy Start used.
        /// </summary>
        public string LocalUrl => $"http://{GetLocalIPAddress()}:{_port}/";

        /// <summary>
        /// Only stores the port; nothing is bound until Start.
        /// </summary>
        public LocalGalleryServer(int port = 8080)
        {
            _port = port;
        }

        /// <summary>
        /// Start the local gallery server
        /// </summary>
        public void Start(string galleryPath, string eventName = "Event Gallery")
        {
            // A second Start while running is ignored, including its path and event name;
            // UpdateGalleryPath is the way to change those.
            if (_isRunning)
                return;

            _galleryPath = galleryPath;
            _eventName = eventName;
            // Raised even on a first Start, so a page still polling from an earlier run of this
            // instance sees a new version and redraws fully.
            Interlocked.Increment(ref _galleryVersion);

            // Ensure gallery directory exists
            if (!Directory.Exists(_galleryPath))
            {
                Directory.CreateDirectory(_galleryPath);
            }

            // Strategy: Try to bind properly with firewall rule
            // 1. First, try binding to all interfaces (requires firewall rule for public profile)
            // 2. If that fails, try specific local IP (more restricted)
            // 3. If that fails, bind to localhost only

            string localIP = GetLocalIPAddress();
            // Each strategy below runs only while this is still false, so the first one whose
            // listener starts is kept and the later ones are skipped.
            bool bindingSuccess = false;

            // Strategy 1: Bind to all network interfaces (+) - most permissive
            if (!bindingSuccess)
            {
                try
                {
                    _listener = new HttpListener();
                    // "+" is HttpListener's strong wildcard host, matching requests on this port
                    // whatever host name they use.
                    _listener.Prefixes.Add($"http://+:{_port}/");
                    // On Windows the wildcard prefix usually needs a URL reservation or elevated
                    // rights; without them Start throws HttpListenerException and the next
                    // strategy is tried.
                    _listener.Start();
                    bindingSuccess = true;
                }
                catch (HttpListenerException)
                {
                    // Access denied or other error - fall through to next strategy
                    _listener?.Close();
                    // Cleared so the next strategy starts from a fresh listener and Stop never
                    // acts on one that failed to start.
                    _listener = null;
                }
            }

            // Strategy 2: Bind to local network IP specifically
            // This requires the firewall rule to be properly configured
            if (!bindingSuccess && localIP != "127.0.0.1")
            {
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://{localIP}:{_port}/");
                    // Also listen on localhost as fallback
                    _listener.Prefixes.Add($"http://localhost:{_port}/");
                    _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                    // Prefixes are registered when the listener starts, so a failure on any one of
                    // the three makes this attempt throw as a whole.
                    _listener.Start();
                    bindingSuccess = true;
                }
                catch (HttpListenerException)
                {
                    // Access denied or other error - fall through to next strategy
                    _listener?.Close();
                    _listener = null;
                }
            }

            // Strategy 3: Bind to localhost only (least network capability)
            if (!bindingSuccess)
            {
                try
                {
                    _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{_port}/");
                    _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                    _listener.Start();
                    bindingSuccess = true;
                }
                catch (Exception)
                {
                    // Not bound anywhere: IsRunning stays false
                    _listener?.Close();
                    // This last attempt catches every exception type, so a failure here does not
                    // leave Start; the caller learns of it only through IsRunning.
                    _listener = null;
                }
            }

            if (bindingSuccess)
            {
                // Set before the accept thread starts, because HandleRequests loops only while
                // this is true and would exit immediately otherwise.
                _isRunning = true;

                // Configure listener for better connection stability
                try
                {
                    // Thirty seconds both for an idle kept-alive connection and for a client to
                    // finish sending request headers.
                    _listener.TimeoutManager.IdleConnection = TimeSpan.FromSeconds(30);
                    _listener.TimeoutManager.HeaderWait = TimeSpan.FromSeconds(30);
                }
                catch
                {
                    // Timeout configuration not supported on older Windows versions
                }

                // Start request handling thread
                _listenerThread = new Thread(HandleRequests)
                {
                    IsBackground = true,
                    Name = "LocalGalleryServer"
                };
                // A background thread, so it does not keep the process alive when the application
                // exits.
                _listenerThread.Start();
            }
            else
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public void Stop()
        {
            // Calling Stop on a server that never bound, or a second time, does nothing.
            if (!_isRunning)
                return;

            // Cleared before the listener stops, so when the blocked GetContext call fails the
            // accept loop finds false and exits, whatever exception it received.
            _isRunning = false;
            try
            {
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            // Nulled in every case, so a later Start builds a new listener from scratch.
            _listener = null;
        }

        /// <summary>
        /// Update gallery path if event changes
        /// </summary>
        public void UpdateGalleryPath(string galleryPath, string eventName = "Event Gallery")
        {
            // Ignored while stopped: the new path and name are not stored then, so the next Start
            // has to pass them itself.
            if (_isRunning)
            {
                _galleryPath = galleryPath;
                _eventName = eventName;
                // Raising the version makes each open page redraw its whole grid on its next poll
                // and gives every photo URL a new ?v= value.
                Interlocked.Increment(ref _galleryVersion);
                if (!Directory.Exists(_galleryPath))
                {
                    Directory.CreateDirectory(_galleryPath);
                }
            }
        }

        /// <summary>
        /// Runs on _listenerThread. GetContext blocks until a request arrives; each context then
        /// goes to the thread pool, so a slow file read never holds up accepting the next
        /// connection.
        /// </summary>
        private void HandleRequests()
        {
            while (_isRunning)
            {
                try
                {
                    // Stop can set _listener to null at any moment; a null context just sends the
                    // loop back to test _isRunning.
                    var context = _listener?.GetContext();
                    if (context != null)
                    {
                        // Not awaited: ProcessRequest catches its own errors and closes the
                        // response itself.
                        Task.Run(() => ProcessRequest(context));
                    }
                }
                catch (HttpListenerException)
                {
                    // GetContext raises this once the listener is stopped or closed, which ends
                    // the thread; other exceptions are dropped and the loop goes on.
                    break; // Listener stopped
                }
                catch (Exception)
                {
                    // Continue on other exceptions
                }
            }
        }

        /// <summary>
        /// Routes on the URL path with its leading slashes trimmed and the query dropped. For
        /// "/photos/a%20b.jpg?v=3" the route string is "photos/a%20b.jpg". Each branch closes the
        /// response itself, and any exception becomes a plain-text 500.
        /// </summary>
        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;
                // AbsolutePath excludes the query string, so the ?v= suffix on photo URLs never
                // affects routing.
                var path = request.Url?.AbsolutePath.TrimStart('/') ?? "";

                // Add CORS headers for local network access
                response.AddHeader("Access-Control-Allow-Origin", "*");
                // These headers are added before any routing, so every answer, including 404s and
                // preflight replies, carries them.
                response.AddHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

                // A CORS preflight request gets an empty 200 and no further handling.
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                // The HTTP method is not checked past this point, so any method other than OPTIONS
                // is answered as a GET would be.
                if (string.IsNullOrEmpty(path) || path == "/")
                {
                    // Serve main gallery page
                    ServeGalleryPage(context);
                }
                else if (path.StartsWith("photos/"))
                {
                    // Serve photo
                    var fileName = path.Substring(7);
                    // Substring(7) drops the seven characters of "photos/"; the remainder is still
                    // percent-escaped and ServePhoto decodes and checks it.
                    ServePhoto(context, fileName);
                }
                else if (path == "api/photos")
                {
                    // API endpoint to get photo list
                    ServePhotoList(context);
                }
                else
                {
                    // Any unmatched path gets a plain-text 404.
                    response.StatusCode = 404;
                    var buffer = Encoding.UTF8.GetBytes("Not Found");
                    // The length is set before the body is written, and the response is closed
                    // right after.
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.Close();
                }
            }
            catch (Exception)
            {
                // Nested because the failure may have happened after the response was partly
                // written or closed; in that case setting the status or writing fails as well, and
                // that error is ignored.
                try
                {
                    context.Response.StatusCode = 500;
                    var buffer = Encoding.UTF8.GetBytes("Internal Server Error");
                    context.Response.ContentLength64 = buffer.Length;
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    context.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends one self-contained HTML page with inline CSS and JavaScript; the event name is its
        /// only server-side value, and everything else is fetched by the script.
        /// </summary>
        private void ServeGalleryPage(HttpListenerContext context)
        {
            // Doubled braces are literal braces for the CSS and script; only _eventName is
            // interpolated. The script shows a warning overlay until it is dismissed, then calls
            // /api/photos at once and every 2 seconds. It redraws the whole grid when
            // X-Gallery-Version changes or a photo disappears, and otherwise inserts only new
            // cards at the top. Cards open the viewer by URL because list positions shift as
            // photos arrive. The viewer supports arrow keys, Escape and swipes longer than 50
            // pixels, and on iOS a long-press hint replaces the Download button.
            var html = $@"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""UTF-8"">
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no"">
    <title>{_eventName} - Offline Gallery</title>
    <style>
        :root {{
            --bg-body: #000;
            --bg-container: #000;
            --text-main: #fff;
            --text-muted: #777777;
            --border: #333;
            --btn-bg: #0d9488;
            --btn-hover: #0f766e;
            --shadow: rgba(0, 0, 0, 0.1);
        }}

        * {{ margin: 0; padding: 0; box-sizing: border-box; }}

        body {{
            font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif;
            background-color: var(--bg-body);
            color: var(--text-main);
            margin: 0;
            padding: 15px;
            transition: background-color 0.3s, color 0.3s;
        }}

        .container {{
            max-width: 1400px;
            margin: 0 auto;
        }}

        h1 {{
            color: var(--text-main);
            text-align: center;
            margin-bottom: 30px;
            font-size: 2em;
            font-weight: 700;
        }}

        /* Warning Dialog */
        .warning-dialog-overlay {{
            display: none;
            position: fixed;
            top: 0;
            left: 0;
            width: 100%;
            height: 100%;
            background: rgba(0, 0, 0, 0.85);
            z-index: 20000;
            align-items: center;
            justify-content: center;
            animation: fadeIn 0.3s ease-out;
        }}

        .warning-dialog-overlay.active {{
            display: flex;
        }}

        @keyframes fadeIn {{
            from {{ opacity: 0; }}
            to {{ opacity: 1; }}
        }}

        .warning-dialog {{
            background: #1a1a1a;
            border-radius: 16px;
            padding: 30px;
            max-width: 500px;
            width: 90%;
            box-shadow: 0 8px 32px rgba(0, 0, 0, 0.5);
            animation: slideUp 0.3s ease-out;
        }}

        @keyframes slideUp {{
            from {{
                opacity: 0;
                transform: translateY(30px);
            }}
            to {{
                opacity: 1;
                transform: translateY(0);
            }}
        }}

        .warning-dialog-icon {{
            font-size: 64px;
            text-align: center;
            margin-bottom: 20px;
        }}

        .warning-dialog-title {{
            font-size: 24px;
            font-weight: 700;
            color: #fff;
            text-align: center;
            margin-bottom: 16px;
        }}

        .warning-dialog-message {{
            font-size: 16px;
            color: #aaa;
            text-align: center;
            line-height: 1.6;
            margin-bottom: 30px;
        }}

        .warning-dialog-button {{
            width: 100%;
            padding: 16px;
            background: linear-gradient(135deg, #ff6b6b 0%, #ee5a6f 100%);
            color: white;
            border: none;
            border-radius: 12px;
            font-size: 16px;
            font-weight: 700;
            cursor: pointer;
            transition: transform 0.2s, box-shadow 0.2s;
            box-shadow: 0 4px 12px rgba(255, 107, 107, 0.3);
        }}

        .warning-dialog-button:hover {{
            transform: translateY(-2px);
            box-shadow: 0 6px 16px rgba(255, 107, 107, 0.4);
        }}

        .warning-dialog-button:active {{
            transform: translateY(0);
        }}

        @media (max-width: 768px) {{
            .warning-dialog {{
                padding: 24px;
                max-width: 90%;
            }}
            .warning-dialog-icon {{
                font-size: 48px;
            }}
            .warning-dialog-title {{
                font-size: 20px;
            }}
            .warning-dialog-message {{
                font-size: 14px;
            }}
        }}

        .gallery {{
            display: grid;
            grid-template-columns: repeat(auto-fill, minmax(280px, 1fr));
            gap: 15px;
            padding: 20px 0;
        }}

        @media (max-width: 768px) {{
            .gallery {{
                grid-template-columns: repeat(3, 1fr);
                gap: 8px;
            }}
            h1 {{
                font-size: 1.5em;
                margin-bottom: 20px;
            }}
            body {{
                padding: 10px;
            }}
        }}

        .photo-card {{
            background: var(--bg-container);
            border-radius: 8px;
            overflow: hidden;
            box-shadow: 0 2px 8px var(--shadow);
            transition: transform 0.2s ease, box-shadow 0.2s ease;
            cursor: pointer;
            aspect-ratio: 1;
        }}

        .photo-card.new-photo {{
            animation: fadeInScale 0.5s ease-out;
        }}

        @keyframes fadeInScale {{
            from {{
                opacity: 0;
                transform: scale(0.8);
            }}
            to {{
                opacity: 1;
                transform: scale(1);
            }}
        }}

        .photo-card:hover {{
            transform: translateY(-2px);
            box-shadow: 0 4px 12px var(--shadow);
        }}

        .photo-card img {{
            width: 100%;
            height: 100%;
            object-fit: cover;
            display: block;
        }}

        .loading {{
            text-align: center;
            color: var(--text-muted);
            font-size: 1.2em;
            padding: 50px 20px;
            grid-column: 1 / -1;
        }}

        /* Viewer Modal */
        .viewer-modal {{
            display: none;
            position: fixed;
            top: 0;
            left: 0;
            width: 100%;
            height: 100%;
            background: rgba(0, 0, 0, 0.95);
            z-index: 10000;
            flex-direction: column;
        }}

        .viewer-modal.active {{
            display: flex;
        }}

        .viewer-header {{
            display: flex;
            justify-content: flex-end;
            align-items: center;
            padding: 15px 20px;
            background: rgba(0, 0, 0, 0.8);
            color: white;
        }}

        .viewer-title {{
            font-size: 16px;
            font-weight: 600;
            display: none;
        }}

        .viewer-close {{
            background: none;
            border: none;
            color: white;
            font-size: 28px;
            cursor: pointer;
            padding: 0;
            width: 32px;
            height: 32px;
            display: flex;
            align-items: center;
            justify-content: center;
            line-height: 1;
        }}

        .viewer-main {{
            flex: 1;
            display: flex;
            align-items: center;
            justify-content: center;
            position: relative;
            overflow: hidden;
        }}

        .viewer-image {{
            max-width: 90%;
            max-height: 90%;
            object-fit: contain;
            user-select: none;
        }}

        .viewer-nav {{
            position: absolute;
            top: 50%;
            transform: translateY(-50%);
            background: rgba(0, 0, 0, 0.6);
            color: white;
            border: none;
            width: 48px;
            height: 48px;
            border-radius: 50%;
            font-size: 24px;
            cursor: pointer;
            display: flex;
            align-items: center;
            justify-content: center;
            transition: background 0.2s;
        }}

        .viewer-nav:hover {{
            background: rgba(0, 0, 0, 0.8);
        }}

        .viewer-nav.prev {{
            left: 20px;
        }}

        .viewer-nav.next {{
            right: 20px;
        }}

        @media (max-width: 768px) {{
            .viewer-nav {{
                width: 40px;
                height: 40px;
                font-size: 20px;
            }}
            .viewer-nav.prev {{
                left: 10px;
            }}
            .viewer-nav.next {{
                right: 10px;
            }}
        }}

        /* Filmstrip */
        .viewer-filmstrip {{
            background: rgba(0, 0, 0, 0.8);
            padding: 15px;
            overflow-x: auto;
            overflow-y: hidden;
            white-space: nowrap;
            -webkit-overflow-scrolling: touch;
        }}

        .filmstrip-container {{
            display: inline-flex;
            gap: 10px;
        }}

        .filmstrip-item {{
            width: 80px;
            height: 80px;
            border-radius: 4px;
            overflow: hidden;
            cursor: pointer;
            border: 3px solid transparent;
            transition: border-color 0.2s, opacity 0.2s;
            flex-shrink: 0;
            opacity: 0.6;
        }}

        .filmstrip-item:hover {{
            opacity: 0.9;
        }}

        .filmstrip-item.active {{
            border-color: var(--btn-bg);
            opacity: 1;
        }}

        .filmstrip-item img {{
            width: 100%;
            height: 100%;
            object-fit: cover;
            display: block;
        }}

        @media (max-width: 768px) {{
            .filmstrip-item {{
                width: 60px;
                height: 60px;
            }}
        }}

        /* Download button in viewer */
        .viewer-download {{
            position: absolute;
            bottom: 20px;
            left: 50%;
            transform: translateX(-50%);
            background: var(--btn-bg);
            color: white;
            border: none;
            padding: 12px 24px;
            border-radius: 8px;
            font-size: 14px;
            font-weight: 600;
            cursor: pointer;
            transition: background 0.2s;
            z-index: 10;
        }}

        .viewer-download:hover {{
            background: var(--btn-hover);
        }}

        /* iOS-specific styles */
        .ios-hint {{
            position: absolute;
            bottom: 20px;
            left: 50%;
            transform: translateX(-50%);
            background: rgba(0, 0, 0, 0.8);
            color: white;
            padding: 12px 24px;
            border-radius: 8px;
            font-size: 13px;
            text-align: center;
            display: none;
            z-index: 10;
            max-width: 80%;
        }}

        .is-ios .viewer-download {{
            display: none;
        }}

        .is-ios .ios-hint {{
            display: block;
        }}

        @media (max-width: 768px) {{
            .viewer-download {{
                bottom: 10px;
                padding: 10px 20px;
                font-size: 13px;
            }}
            .ios-hint {{
                bottom: 10px;
                font-size: 12px;
                padding: 10px 20px;
            }}
        }}
    </style>
</head>
<body>
    <div class=""container"">
        <h1 id=""galleryTitle"">📸 {_eventName}</h1>

        <div id=""gallery"" class=""gallery"">
            <div class=""loading"">Loading photos...</div>
        </div>
    </div>

    <!-- Warning Dialog -->
    <div id=""warningDialog"" class=""warning-dialog-overlay active"">
        <div class=""warning-dialog"">
            <div class=""warning-dialog-icon"">⚠️</div>
            <div class=""warning-dialog-title"">Stay Near the Booth</div>
            <div class=""warning-dialog-message"">
                You must remain connected to the local WiFi network to view and download photos. Moving too far from the booth will disconnect you and you'll lose access to the gallery.
            </div>
            <button class=""warning-dialog-button"" onclick=""closeWarningDialog()"">I UNDERSTAND</button>
        </div>
    </div>

    <div id=""viewerModal"" class=""viewer-modal"">
        <div class=""viewer-header"">
            <div class=""viewer-title"" id=""viewerTitle"">Photo</div>
            <button class=""viewer-close"" onclick=""closeViewer()"">&times;</button>
        </div>
        <div class=""viewer-main"">
            <button class=""viewer-nav prev"" onclick=""navigatePhoto(-1)"">‹</button>
            <img id=""viewerImage"" class=""viewer-image"" src="""" alt="""">
            <button class=""viewer-nav next"" onclick=""navigatePhoto(1)"">›</button>
            <button class=""viewer-download"" onclick=""downloadCurrentPhoto()"">Download</button>
            <div class=""ios-hint"">Long press image, then tap ""Save to Photos""</div>
        </div>
        <div class=""viewer-filmstrip"">
            <div id=""filmstripContainer"" class=""filmstrip-container""></div>
        </div>
    </div>

    <script>
        // Close warning dialog
        function closeWarningDialog() {{
            document.getElementById('warningDialog').classList.remove('active');
            document.body.style.overflow = '';
        }}

        // Detect iOS
        const isIOS = /iPad|iPhone|iPod/.test(navigator.userAgent) && !window.MSStream;
        if (isIOS) {{
            document.body.classList.add('is-ios');
        }}

        let allPhotos = [];
        let currentPhotoIndex = 0;
        let galleryVersion = null;

        async function loadGallery(isInitialLoad = false) {{
            try {{
                const response = await fetch('/api/photos');
                const photos = await response.json();
                const gallery = document.getElementById('gallery');
                const responseVersion = response.headers.get('X-Gallery-Version');
                const galleryChanged = galleryVersion !== null && responseVersion !== galleryVersion;
                galleryVersion = responseVersion;

                const encodedGalleryName = response.headers.get('X-Gallery-Name');
                if (encodedGalleryName) {{
                    document.getElementById('galleryTitle').textContent = '📸 ' + decodeURIComponent(encodedGalleryName);
                }}

                if (photos.length === 0) {{
                    gallery.innerHTML = '<div class=""loading"">No photos yet. Check back soon!</div>';
                    allPhotos = [];
                    return;
                }}

                // Check if we have new photos
                const existingPhotoNames = new Set(allPhotos.map(p => p.name));
                const newPhotos = photos.filter(p => !existingPhotoNames.has(p.name));
                const photosRemoved = allPhotos.length + newPhotos.length !== photos.length;

                if (newPhotos.length > 0 || isInitialLoad || galleryChanged || photosRemoved) {{
                    // Update allPhotos array
                    allPhotos = photos;

                    if (isInitialLoad || galleryChanged || photosRemoved) {{
                        // Initial load or removed photos: render all photos
                        gallery.innerHTML = photos.map(photo => `
                            <div class=""photo-card"" onclick=""openPhoto('${{photo.url}}')"">
                                <img src=""${{photo.url}}"" alt=""${{photo.name}}"" loading=""lazy"">
                            </div>
                        `).join('');
                    }} else {{
                        // Incremental update: only add new photos at the beginning
                        const newPhotoCards = newPhotos.reverse().map((photo) => {{
                            return `
                                <div class=""photo-card new-photo"" onclick=""openPhoto('${{photo.url}}')"">
                                    <img src=""${{photo.url}}"" alt=""${{photo.name}}"" loading=""lazy"">
                                </div>
                            `;
                        }}).join('');

                        gallery.insertAdjacentHTML('afterbegin', newPhotoCards);

                        // Add fade-in animation to new photos
                        setTimeout(() => {{
                            document.querySelectorAll('.new-photo').forEach(card => {{
                                card.classList.remove('new-photo');
                            }});
                        }}, 100);
                    }}
                }}
            }} catch (error) {{
                console.error('Error loading gallery:', error);
                if (allPhotos.length === 0) {{
                    document.getElementById('gallery').innerHTML = '<div class=""loading"">Error loading photos</div>';
                }}
            }}
        }}

        // A card opens its photo by URL: the list's indices shift as new photos arrive.
        function openPhoto(url) {{
            openViewer(allPhotos.findIndex(p => p.url === url));
        }}

        function openViewer(index) {{
            currentPhotoIndex = index;
            updateViewer();
            document.getElementById('viewerModal').classList.add('active');
            document.body.style.overflow = 'hidden';
        }}

        function closeViewer() {{
            document.getElementById('viewerModal').classList.remove('active');
            document.body.style.overflow = '';
        }}

        function navigatePhoto(direction) {{
            currentPhotoIndex += direction;
            if (currentPhotoIndex < 0) currentPhotoIndex = allPhotos.length - 1;
            if (currentPhotoIndex >= allPhotos.length) currentPhotoIndex = 0;
            updateViewer();
        }}

        function updateViewer() {{
            if (allPhotos.length === 0) return;

            const photo = allPhotos[currentPhotoIndex];
            document.getElementById('viewerImage').src = photo.url;
            document.getElementById('viewerTitle').textContent = photo.name;

            // Update filmstrip
            const filmstrip = document.getElementById('filmstripContainer');
            filmstrip.innerHTML = allPhotos.map((p, i) => `
                <div class=""filmstrip-item ${{i === currentPhotoIndex ? 'active' : ''}}"" onclick=""openViewer(${{i}})"">
                    <img src=""${{p.url}}"" alt=""${{p.name}}"">
                </div>
            `).join('');

            // Scroll active thumbnail into view
            setTimeout(() => {{
                const activeThumb = filmstrip.querySelector('.filmstrip-item.active');
                if (activeThumb) {{
                    activeThumb.scrollIntoView({{ behavior: 'smooth', block: 'nearest', inline: 'center' }});
                }}
            }}, 100);
        }}

        function downloadCurrentPhoto() {{
            if (allPhotos.length === 0) return;
            const photo = allPhotos[currentPhotoIndex];
            const a = document.createElement('a');
            a.href = photo.url;
            a.download = photo.name;
            a.click();
        }}

        // Keyboard navigation
        document.addEventListener('keydown', (e) => {{
            if (!document.getElementById('viewerModal').classList.contains('active')) return;
            if (e.key === 'ArrowLeft') navigatePhoto(-1);
            if (e.key === 'ArrowRight') navigatePhoto(1);
            if (e.key === 'Escape') closeViewer();
        }});

        // Touch swipe support
        let touchStartX = 0;
        let touchEndX = 0;

        document.getElementById('viewerImage').addEventListener('touchstart', (e) => {{
            touchStartX = e.changedTouches[0].screenX;
        }});

        document.getElementById('viewerImage').addEventListener('touchend', (e) => {{
            touchEndX = e.changedTouches[0].screenX;
            handleSwipe();
        }});

        function handleSwipe() {{
            if (touchEndX < touchStartX - 50) navigatePhoto(1);
            if (touchEndX > touchStartX + 50) navigatePhoto(-1);
        }}

        loadGallery(true); // Initial load
        setInterval(() => loadGallery(false), 2000); // Keep event switches and new photos responsive
    </script>
</body>
</html>";

            // Encoded as UTF-8 to match the charset in the content type and the meta tag; unlike
            // the list and photo responses, no Cache-Control header is set.
            var buffer = Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Answers with a JSON array of image entries, newest first, plus headers carrying the
        /// gallery version and name. The page script depends on the name and url keys and on this
        /// order.
        /// </summary>
        private void ServePhotoList(HttpListenerContext context)
        {
            var photos = new List<object>();
            // Read once, so the photo URLs and the header in one response all carry the same
            // version even if UpdateGalleryPath runs in between.
            var galleryVersion = Interlocked.Read(ref _galleryVersion);

            // A missing folder still yields "[]" with both headers, which the page shows as its
            // empty-gallery message.
            if (Directory.Exists(_galleryPath))
            {
                // Only the top folder is searched, and files are matched by case-insensitive
                // ending, so "IMG_01.JPG" is listed and "clip.mp4" is not. Creation time, not
                // modification time, sets the order.
                var files = Directory.GetFiles(_galleryPath, "*.*")
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => new FileInfo(f).CreationTime)
                    .ToList();

                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    // JsonSerializer takes these anonymous property names as keys unchanged. For
                    // "a b.jpg" at version 2 the entry is {"name":"a
                    // b.jpg","url":"/photos/a%20b.jpg?v=2"}.
                    photos.Add(new
                    {
                        name = fileName,
                        url = $"/photos/{Uri.EscapeDataString(fileName)}?v={galleryVersion}"
                    });
                }
            }

            var json = JsonSerializer.Serialize(photos);
            var buffer = Encoding.UTF8.GetBytes(json);

            context.Response.ContentType = "application/json; charset=utf-8";
            // No caching, so each two-second poll sees new files and version changes rather than a
            // stored copy.
            context.Response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
            context.Response.AddHeader("X-Gallery-Version", galleryVersion.ToString());
            // Percent-escaped so a name outside ASCII fits in a header; the page reverses this
            // with decodeURIComponent. For example, "Café" is sent as "Caf%C3%A9".
            context.Response.AddHeader("X-Gallery-Name", Uri.EscapeDataString(_eventName ?? "Event Gallery"));
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Turns the escaped name from the URL into a file path inside the gallery folder and
        /// streams it. Each failed check answers with an empty error status: 400 for a blank name
        /// or one with a directory part, 403 for a path outside the folder, and 404 for a missing
        /// file.
        /// </summary>
        private void ServePhoto(HttpListenerContext context, string fileName)
        {
            string decodedFileName;
            try
            {
                // Reverses the Uri.EscapeDataString applied in ServePhotoList, so "a%20b.jpg"
                // becomes "a b.jpg".
                decodedFileName = Uri.UnescapeDataString(fileName);
            }
            catch (UriFormatException)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            // A name equal to its own GetFileName has no directory part. "a.jpg" passes, while
            // "sub/a.jpg" reduces to "a.jpg", differs, and is refused.
            if (string.IsNullOrWhiteSpace(decodedFileName) ||
                !string.Equals(decodedFileName, Path.GetFileName(decodedFileName), StringComparison.Ordinal))
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            // Both sides are made absolute and normalized, so the prefix test below compares like
            // with like.
            var galleryRoot = Path.GetFullPath(_galleryPath);
            var filePath = Path.GetFullPath(Path.Combine(galleryRoot, decodedFileName));
            // The separator is appended so that a sibling folder sharing the prefix, such as
            // "Gallery2" beside "Gallery", does not match. Case is ignored in the comparison.
            if (!filePath.StartsWith(galleryRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }

            if (!File.Exists(filePath))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            // The whole file is read into memory and then written with its exact length in one
            // call.
            var fileBytes = File.ReadAllBytes(filePath);
            // Any file in the folder can be requested by name, whether or not the list shows it;
            // extensions other than jpg, jpeg and png go out as application/octet-stream.
            var extension = Path.GetExtension(filePath).ToLower();
            var contentType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/octet-stream"
            };

            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = fileBytes.Length;
            // An hour of caching still lets event switches show, because the URLs the page uses
            // carry ?v= and that value changes with every version.
            context.Response.AddHeader("Cache-Control", "public, max-age=3600");
            context.Response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Get the local IP address of the machine
        /// </summary>
        public static string GetLocalIPAddress()
        {
            try
            {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch { }

            return "127.0.0.1";
        }
    }
}
