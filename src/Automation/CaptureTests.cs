/*
 * Self-checks for window capture, run through RunCaptureReportAsync, which returns one PASS line
 * per passed group or throws at the first failed Assert. The consent and fallback checks drive
 * SingleFlight and WindowFrameCapture with scripted fakes: a CaptureScenarioState supplies the
 * backend factory, the display-affinity setter, the screen reader and a clock, and records call
 * order so tests can check the order of effects. Crop and readback checks call WindowCapture's
 * static geometry helper and a real D3D11 device. A last live check captures a coloured form under
 * a magenta overlay and expects the overlay to be absent from the capture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Widgets;
using Capture;

namespace Automation {
	internal static class CaptureTests {
		/// <summary>
		/// Throws a plain Exception carrying the message, so the first failed check aborts the
		/// whole report.
		/// </summary>
		static void Assert(bool condition, string message) {
			if (!condition) {
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Checks that SingleFlight calls its consent delegate once and hands every caller the same
		/// task and result, whether the delegate stays pending, resolves false or throws.
		/// </summary>
		static async Task RunConsentTestsAsync() {
			ConsentProbe probe = new ConsentProbe();
			probe.calls = 0;
			probe.pending = new TaskCompletionSource<bool>();
			// probe.pending stays unresolved here, so both GetPendingTask calls below overlap one
			// in-flight request.
			SingleFlight allowed = new SingleFlight(new Func<Task<bool>>(probe.RequestConsent));
			Task<bool> firstConsent = allowed.GetPendingTask();
			Task<bool> secondConsent = allowed.GetPendingTask();
			// Reference equality proves the second caller got the shared pending task rather than
			// a new request.
			Assert(object.ReferenceEquals(firstConsent, secondConsent) && probe.calls == 1, "Duplicate borderless consent request");
			probe.pending.SetResult(true);
			// After the result is set, a later GetPendingTask must still yield true without
			// calling the probe again.
			Assert(await firstConsent && await allowed.GetPendingTask() && probe.calls == 1, "Allowed permission not retained");
			probe.calls = 0;
			SingleFlight denied = new SingleFlight(new Func<Task<bool>>(probe.RequestConsentDenied));
			Assert(!await denied.GetPendingTask() && !await denied.GetPendingTask() && probe.calls == 1, "Denied consent requested repeatedly");
			probe.calls = 0;
			SingleFlight failing = new SingleFlight(new Func<Task<bool>>(probe.RequestConsentUnavailable));
			// RequestConsentUnavailable throws synchronously instead of returning a faulted task;
			// the check requires that to become a retained false with one call.
			Assert(!await failing.GetPendingTask() && !await failing.GetPendingTask() && probe.calls == 1, "Permission failure retry storm");
		}

		/// <summary>
		/// Runs WindowFrameCapture through direct capture, failure fallback, cooldown, recovery,
		/// warm-up, start denial, frame timeout and refused affinity. The clock, the excluded flag
		/// and the screen-read count live in the shared state and carry over between scenarios.
		/// </summary>
		static void RunCaptureFallbackTests() {
			CaptureScenarioState state = new CaptureScenarioState();
			state.time = new DateTime(2026, 1, 1);
			state.excluded = false;
			state.allow = true;
			state.screens = 0;
			state.created = 0;
			state.order = new List<string>();
			// CreateBackend dequeues in order, so the first creation gets firstBackend and the
			// recovery creation gets secondBackend; a third creation would throw on the empty
			// queue.
			state.backends = new Queue<FakeCaptureBackend>();
			FakeCaptureBackend firstBackend = new FakeCaptureBackend();
			FakeCaptureBackend secondBackend = new FakeCaptureBackend();
			state.backends.Enqueue(firstBackend);
			state.backends.Enqueue(secondBackend);
			Func<IWindowCapture> createBackend = new Func<IWindowCapture>(state.CreateBackend);
			Func<bool, bool> setAffinity = new Func<bool, bool>(state.SetAffinity);
			Func<Rectangle, Bitmap> readScreen = new Func<Rectangle, Bitmap>(state.ReadScreen);
			Rectangle bounds = new Rectangle(40, 70, 100, 80);
			using (WindowFrameCapture capture = new WindowFrameCapture(createBackend, setAffinity, readScreen, new Func<DateTime>(state.GetClockForDirect))) {
				using (Bitmap frame = capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
					Assert(frame.Size == bounds.Size && capture.Direct && !state.excluded && state.screens == 0, "Direct capture default");
				}
				// The first direct frame must set affinity to exclude and then back to visible.
				Assert(state.order.Count == 2 && state.order[0] == "exclude" && state.order[1] == "visible", "Protection mode ordering");
				state.order.Clear();
				using (capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
				}
				// With the mode unchanged, a second direct poll must not touch affinity at all.
				Assert(state.order.Count == 0, "Redundant affinity update per poll");
				// A read exception must dispose the backend and switch to a screen read while
				// excluded.
				firstBackend.ThrowRead = true;
				using (Bitmap frame = capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
					Assert(!capture.Direct && state.excluded && state.screens == 1 && firstBackend.Disposed, "Failure fallback");
				}
				// order was cleared after the first frame, so index 0 and 1 come from this failure
				// poll: exclusion has to come before the screen pixels are read.
				Assert(state.order[0] == "exclude" && state.order[1] == "screen", "Affinity before fallback pixels");
				state.time = state.time.AddSeconds(1);
				using (capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
				}
				// One second after the failure, no new backend may be created; created is still 1.
				Assert(state.created == 1, "Capture retry hammering");
				state.time = state.time.AddSeconds(10);
				using (capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
				}
				// Eleven seconds after the failure, the second backend is created and direct mode
				// with visible affinity is restored.
				Assert(capture.Direct && !state.excluded && state.created == 2, "Automatic recovery");
				// The backend now returns a 1x1 bitmap, so the frame of bounds size must come from
				// the screen fallback.
				secondBackend.WrongSize = true;
				using (Bitmap frame = capture.CaptureFrame(new IntPtr(1), bounds, 100)) {
					Assert(frame.Size == bounds.Size && !capture.Direct && state.excluded, "Wrong geometry accepted by OCR");
				}
				Assert(secondBackend.Disposed, "Wrong geometry resource leak");
				// Reset has to leave capture out of direct mode.
				capture.Reset();
				Assert(!capture.Direct, "Inactive capture not paused");
			}
			// GetWarmupBackend returns this same instance on every creation, so flag changes below
			// apply to the live backend.
			state.warming = new FakeCaptureBackend {
				NoFrame = true
			};
			using (WindowFrameCapture capture = new WindowFrameCapture(new Func<IWindowCapture>(state.GetWarmupBackend), setAffinity, readScreen, new Func<DateTime>(state.GetClockForWarmup))) {
				using (Bitmap frame = capture.CaptureFrame(new IntPtr(2), bounds, 100)) {
					// While the backend yields no frame, a frame is still expected, read from the
					// screen under exclusion.
					Assert(frame != null && !capture.Direct && state.excluded, "Warmup interrupted safe screen tracking");
				}
				state.warming.NoFrame = false;
				using (capture.CaptureFrame(new IntPtr(2), bounds, 100)) {
				}
				Assert(capture.Direct, "Warmup did not switch to direct frames");
				// A closed window must end direct mode and dispose the backend.
				state.warming.IsClosed = true;
				using (capture.CaptureFrame(new IntPtr(2), bounds, 100)) {
				}
				Assert(!capture.Direct && state.warming.Disposed, "Closed window reused");
			}
			// Attach throws UnauthorizedAccessException, and the backend must still be disposed
			// with affinity left excluded.
			state.denied = new FakeCaptureBackend {
				ThrowStart = true
			};
			using (WindowFrameCapture capture = new WindowFrameCapture(new Func<IWindowCapture>(state.GetDeniedBackend), setAffinity, readScreen, new Func<DateTime>(state.GetClockForDenied))) {
				using (capture.CaptureFrame(new IntPtr(3), bounds, 100)) {
				}
				Assert(state.denied.Disposed && state.excluded, "Start failure leaked or unprotected");
			}
			state.stalled = new FakeCaptureBackend {
				NoFrame = true
			};
			using (WindowFrameCapture capture = new WindowFrameCapture(new Func<IWindowCapture>(state.GetStalledBackend), setAffinity, readScreen, new Func<DateTime>(state.GetClockForStalled))) {
				using (capture.CaptureFrame(new IntPtr(5), bounds, 100)) {
				}
				// The backend gave no frame on the first poll; two seconds later it must be
				// dropped and a fallback frame returned.
				state.time = state.time.AddSeconds(2);
				using (Bitmap frame = capture.CaptureFrame(new IntPtr(5), bounds, 100)) {
					Assert(frame != null && state.stalled.Disposed && !capture.Direct && state.excluded, "Frame timeout did not safely recover");
				}
			}
			// SetAffinity now returns false without changing excluded, so the capture cannot
			// confirm exclusion and must return null without reading the screen.
			state.allow = false;
			int screensBefore = state.screens;
			using (WindowFrameCapture capture = new WindowFrameCapture(new Func<IWindowCapture>(CreateFakeBackend), setAffinity, readScreen, new Func<DateTime>(state.GetClockForAffinity))) {
				Assert(capture.CaptureFrame(new IntPtr(4), bounds, 100) == null, "Read without affinity guarantee");
			}
			Assert(screensBefore == state.screens, "Unsafe screen fallback");
		}

		/// <summary>
		/// Checks crop offsets over six client sizes and three origins, one of them negative. The
		/// window rectangle adds 1 pixel on the left, right and bottom and 31 on top, and the frame
		/// adds 7 more on every side. The captured size picks which rectangle the image covers: a
		/// size equal to the frame gives offset (1+7, 31+7) = (8, 38).
		/// </summary>
		static void RunCropGeometryTests() {
			Size[] sizes = new Size[] {
				new Size(1280, 720), new Size(1920, 1080), new Size(2560, 1440), new Size(3840, 2160), new Size(3440, 1440), new Size(2560, 1600)
			};
			for (int i = 0; i < sizes.Length; i++) {
				Size size = sizes[i];
				Point[] origins = new Point[] {
					new Point(0, 0), new Point(-1920, 100), new Point(250, 170)
				};
				for (int j = 0; j < origins.Length; j++) {
					Point origin = origins[j];
					Rectangle client = new Rectangle(origin, size);
					Rectangle window = Rectangle.FromLTRB(client.Left - 1, client.Top - 31, client.Right + 1, client.Bottom + 1);
					Rectangle frame = Rectangle.Inflate(window, 7, 7);
					Assert(WindowCapture.ComputeCropRegion(client.Size, client, window, frame) == new Rectangle(Point.Empty, size), "Borderless client crop");
					Assert(WindowCapture.ComputeCropRegion(window.Size, client, window, frame) == new Rectangle(1, 31, client.Width, client.Height), "Non-client frame crop");
					Assert(WindowCapture.ComputeCropRegion(frame.Size, client, window, frame) == new Rectangle(8, 38, client.Width, client.Height), "Invisible frame border crop");
				}
			}
			bool rejected = false;
			try {
				// A 1x1 image matches none of the rectangles, and empty window and frame
				// rectangles leave nothing to infer from, so InvalidOperationException is
				// required.
				WindowCapture.ComputeCropRegion(new Size(1, 1), new Rectangle(10, 10, 100, 80), Rectangle.Empty, Rectangle.Empty);
			} catch (InvalidOperationException) {
				rejected = true;
			}
			Assert(rejected, "Ambiguous geometry guessed");
		}

		/// <summary>
		/// Uploads a known pixel pattern into a real D3D11 texture, crops it back through CropFrame
		/// and compares sampled pixels with the source bytes.
		/// </summary>
		static string RunTextureReadbackTest() {
			using (WindowCapture capture = new WindowCapture()) {
				uint featureLevel;
				// The fields are passed as out arguments, so the using block's Dispose releases
				// whatever device and context end up stored.
				int hr = WindowCapture.CreateD3D11Device(IntPtr.Zero, 1u, IntPtr.Zero, 32u, IntPtr.Zero, 0u, 7u, out capture.device, out featureLevel, out capture.context);
				if (hr < 0) {
					WindowCapture.ReleaseComObject(ref capture.context);
					WindowCapture.ReleaseComObject(ref capture.device);
					// The first attempt's outputs are released before retrying with a different
					// second argument; ThrowIfFailed then rejects a failed retry.
					hr = WindowCapture.CreateD3D11Device(IntPtr.Zero, 5u, IntPtr.Zero, 32u, IntPtr.Zero, 0u, 7u, out capture.device, out featureLevel, out capture.context);
				}
				WindowCapture.ThrowIfFailed(hr);
				Size[] sizes = new Size[] {
					new Size(73, 41), new Size(4096, 5)
				};
				Rectangle[] crops;
				foreach (Size size in sizes) {
					// Rows are tightly packed at 4 bytes per pixel: 73 wide gives a pitch of 292,
					// and 4096 wide gives 16384.
					int rowPitch = size.Width * 4;
					byte[] pixels = new byte[rowPitch * size.Height];
					for (int y = 0; y < size.Height; y++) {
						for (int x = 0; x < size.Width; x++) {
							int offset = y * rowPitch + x * 4;
							// Byte 0 holds x, byte 1 holds y and byte 2 holds x+y, each mod 251 to
							// fit a byte, so every pixel can be predicted from its coordinates.
							pixels[offset] = (byte)(x % 251);
							pixels[offset + 1] = (byte)(y % 251);
							pixels[offset + 2] = (byte)((x + y) % 251);
							pixels[offset + 3] = byte.MaxValue;
						}
					}
					// Unmanaged copies of the pixels and of the initial-data struct are needed for
					// the native texture call; the finally block frees both.
					IntPtr pixelBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
					IntPtr initialData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(WindowCapture.MappedVolume)));
					IntPtr texture = IntPtr.Zero;
					try {
						System.Runtime.InteropServices.Marshal.Copy(pixels, 0, pixelBuffer, pixels.Length);
						WindowCapture.MappedVolume data = new WindowCapture.MappedVolume {
							Data = pixelBuffer,
							RowPitch = (uint)rowPitch
						};
						System.Runtime.InteropServices.Marshal.StructureToPtr(data, initialData, false);
						WindowCapture.Texture2DDesc desc = new WindowCapture.Texture2DDesc {
							Width = (uint)size.Width,
							Height = (uint)size.Height,
							MipLevels = 1u,
							ArraySize = 1u,
							Format = 87u,
							SampleCount = 1u
						};
						WindowCapture.ThrowIfFailed(WindowCapture.GetComDelegate<WindowCapture.CreateTexture>(capture.device, 5)(capture.device, ref desc, initialData, out texture));
						// The crops have nonzero left and top offsets and are narrower than the
						// texture, so row pitch and offset errors change the sampled values.
						crops = new Rectangle[] {
							new Rectangle(7, 1, size.Width - 14, size.Height - 2), new Rectangle(2, 0, size.Width - 4, size.Height)
						};
						foreach (Rectangle crop in crops) {
							using (Bitmap readback = capture.CropFrame(texture, crop)) {
								Assert(readback.Size == crop.Size, "Readback dimensions");
								Point[] samples = new Point[] {
									Point.Empty, new Point(crop.Width - 1, crop.Height - 1), new Point(crop.Width / 2, crop.Height / 2)
								};
								for (int k = 0; k < samples.Length; k++) {
									Point sample = samples[k];
									Color color = readback.GetPixel(sample.X, sample.Y);
									// Example: crop (7,1) with sample (0,0) reads source (7,1),
									// expecting B=7, G=1, R=8.
									int sourceX = sample.X + crop.X;
									int sourceY = sample.Y + crop.Y;
									// The check expects byte 0 to come back as blue and byte 2 as
									// red, together with full alpha.
									Assert(color.R == (sourceX + sourceY) % 251 && color.G == sourceY % 251 && color.B == sourceX % 251 && color.A == 255, "GPU BGRA / crop / row-pitch changed pixels");
								}
							}
						}
					} finally {
						// Runs even when an Assert throws, so the texture and both buffers are
						// released on failure too.
						WindowCapture.ReleaseComObject(ref texture);
						System.Runtime.InteropServices.Marshal.FreeHGlobal(initialData);
						System.Runtime.InteropServices.Marshal.FreeHGlobal(pixelBuffer);
					}
				}
				return "PASS: real D3D11 texture readback, BGRA channels, alpha, row pitch, large texture and staging resize";
			}
		}

		/// <summary>
		/// Runs the fake-driven and GPU checks first, then the live capture check. Only
		/// UnauthorizedAccessException from the live part is turned into an UNVERIFIED line; every
		/// other failure propagates.
		/// </summary>
		public static async Task<string> RunCaptureReportAsync(Form owner) {
			await RunConsentTestsAsync();
			RunCaptureFallbackTests();
			RunCropGeometryTests();
			List<string> lines = new List<string> {
				"PASS: direct/default visibility, failure/timeout safety, affinity-before-screen ordering, retry cooldown, automatic recovery, closed HWND, wrong size rejection, pause/dispose and unchanged-mode stability",
				"PASS: HD, Full HD, 2K, 4K, 21:9, 16:10, negative monitor coordinates, decorated/borderless client geometry"
			};
			lines.Add("PASS: one asynchronous borderless consent request per process, shared pending result, allowed/denied/error retention");
			lines.Add(CaptureTests.RunTextureReadbackTest());
			try {
				using (Form previewForm = new Form()) {
					previewForm.Text = "PoE Hub capture check";
					previewForm.ShowInTaskbar = false;
					previewForm.StartPosition = FormStartPosition.Manual;
					previewForm.Location = new Point(40, 40);
					previewForm.ClientSize = new Size(320, 240);
					previewForm.BackColor = Color.FromArgb(30, 80, 150);
					using (Bitmap overlayBitmap = new Bitmap(80, 60))
					using (Widgets.OverlayForm overlay = new Widgets.OverlayForm(overlayBitmap, false))
					using (WindowCapture nativeCapture = new WindowCapture()) {
						// Waits briefly after Show before reading the client's screen origin.
						previewForm.Show();
						await Task.Delay(100);
						Point clientOrigin = previewForm.PointToScreen(Point.Empty);
						using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(overlayBitmap)) {
							graphics.Clear(Color.Magenta);
						}
						overlay.ReplaceImage(overlayBitmap);
						// The overlay covers client pixels 10..89 by 10..69, so the sample at
						// (20,20) lies under it.
						overlay.Bounds = new Rectangle(clientOrigin.X + 10, clientOrigin.Y + 10, 80, 60);
						overlay.Show();
						nativeCapture.Attach(previewForm.Handle);
						Bitmap capturedFrame = null;
						// Polls every 40 ms for up to three seconds, because the native capture
						// can return null before its first frame arrives.
						DateTime deadline = DateTime.UtcNow.AddSeconds(3);
						while (capturedFrame == null && DateTime.UtcNow < deadline) {
							await Task.Delay(40);
							capturedFrame = nativeCapture.Capture(new Rectangle(previewForm.PointToScreen(Point.Empty), previewForm.ClientSize));
						}
						if (capturedFrame == null) {
							throw new Exception("Native WGC supplied no frame");
						}
						using (Bitmap frame = capturedFrame) {
							Color color = capturedFrame.GetPixel(20, 20);
							// Each channel has to be within 3 of the form's background (30, 80,
							// 150); a magenta value there means the overlay was captured.
							CaptureTests.Assert(Math.Abs(color.R - 30) < 4 && Math.Abs(color.G - 80) < 4 && Math.Abs(color.B - 150) < 4, "Window capture included external overlay");
						}
						lines.Add("PASS: native HWND capture excludes visible magenta overlay without display-affinity exclusion");
					}
				}
			} catch (UnauthorizedAccessException ex) {
				// Records the HRESULT as eight hex digits and leaves live capture unverified
				// instead of failing the report.
				lines.Add("UNVERIFIED live WGC: OS denied capture in this execution session (" + ex.HResult.ToString("X8") + "). Real PoE/Discord capture and exclusive fullscreen require user-machine verification; fallback safety was tested.");
			}
			return string.Join(Environment.NewLine, lines);
		}

		static IWindowCapture CreateFakeBackend() {
			return new FakeCaptureBackend();
		}

		/// <summary>
		/// Scripted backend whose public flags choose what Attach and Capture do; Dispose only sets
		/// Disposed, which the fallback checks read.
		/// </summary>
		sealed class FakeCaptureBackend : IWindowCapture, IDisposable {
			public bool ThrowStart;

			public bool ThrowRead;

			public bool NoFrame;

			public bool IsClosed;

			public bool Disposed;

			public bool WrongSize;

			public int Reads;

			public bool Closed {
				get {
					return IsClosed;
				}
			}

			public void Attach(nint window) {
				if (ThrowStart) {
					throw new UnauthorizedAccessException("test denial");
				}
			}

			/// <summary>
			/// Capture order: count the read, throw if ThrowRead is set, otherwise return a bitmap
			/// of bounds size, a 1x1 bitmap when WrongSize is set, or null when NoFrame is set.
			/// </summary>
			public Bitmap Capture(Rectangle bounds) {
				Reads++;
				if (ThrowRead) {
					throw new InvalidOperationException("test device lost");
				}
				if (! NoFrame) {
					return new Bitmap(WrongSize ? 1 : bounds.Width, WrongSize ? 1 : bounds.Height);
				}
				return null;
			}

			public void Dispose() {
				Disposed = true;
			}
		}

		sealed class ConsentProbe {
			public int calls;

			public TaskCompletionSource<bool> pending;

			public Task<bool> RequestConsent() {
				calls++;
				return pending.Task;
			}

			public Task<bool> RequestConsentDenied() {
				calls++;
				return Task.FromResult(false);
			}

			public Task<bool> RequestConsentUnavailable() {
				calls++;
				throw new InvalidOperationException("Unavailable API");
			}
		}

		/// <summary>
		/// Shared fake environment; SetAffinity and ReadScreen append to order, so the checks can
		/// verify that exclusion precedes each screen read.
		/// </summary>
		sealed class CaptureScenarioState {
			public DateTime time;

			public bool excluded;

			public bool allow;

			public int screens;

			public int created;

			public List<string> order;

			public Queue<FakeCaptureBackend> backends;

			public FakeCaptureBackend warming;

			public FakeCaptureBackend denied;

			public FakeCaptureBackend stalled;

			public IWindowCapture CreateBackend() {
				created++;
				return backends.Dequeue();
			}

			/// <summary>
			/// Records the request even when refused; excluded changes only when allow is true.
			/// </summary>
			public bool SetAffinity(bool exclude) {
				order.Add(exclude ? "exclude" : "visible");
				if (! allow) {
					return false;
				}
				excluded = exclude;
				return true;
			}

			/// <summary>
			/// Reading the screen while not excluded fails the test immediately, so no fallback
			/// path can read the screen without exclusion.
			/// </summary>
			public Bitmap ReadScreen(Rectangle bounds) {
				Assert(excluded, "Screen OCR read capturable overlay");
				screens++;
				order.Add("screen");
				return new Bitmap(bounds.Width, bounds.Height);
			}

			public DateTime GetClockForDirect() {
				return time;
			}

			public IWindowCapture GetWarmupBackend() {
				return warming;
			}

			public DateTime GetClockForWarmup() {
				return time;
			}

			public IWindowCapture GetDeniedBackend() {
				return denied;
			}

			public DateTime GetClockForDenied() {
				return time;
			}

			public IWindowCapture GetStalledBackend() {
				return stalled;
			}

			public DateTime GetClockForStalled() {
				return time;
			}

			public DateTime GetClockForAffinity() {
				return time;
			}
		}
	}
}
