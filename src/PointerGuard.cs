using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Confines the pointer to the game area from Arm until a WinEvent on a dedicated STA thread
/// reports focus moving outside the game or viewer, a minimise or a close, then releases it and
/// records held buttons for the caller to collect.
/// </summary>
internal sealed class PointerGuard : IDisposable {
 const uint EventObjectDestroy = 0x8001;

 readonly Thread thread;
 readonly IntPtr source, host;
 readonly uint sourcePid, hostPid;
 readonly InputJournal journal;
 readonly Action notify;
 readonly Win.WinEventProc callback;
 readonly object gate = new object();
 readonly ManualResetEvent ready = new ManualResetEvent(false);
 volatile bool closing, faulted;
 volatile uint threadId;
 Session session = new Session(Rectangle.Empty, false);
 bool focusLost;
 bool lostToExternal;
 uint releasedButtons;
 internal long Checks, Repairs, Failures;

 [DllImport("user32.dll")] static extern int GetMessage(
  out NativeMessage message, IntPtr window, uint first, uint last);
 [DllImport("user32.dll")] static extern bool PeekMessage(
  out NativeMessage message, IntPtr window, uint first, uint last,
  uint remove);
 [DllImport("user32.dll")] static extern bool TranslateMessage(
  ref NativeMessage message);
 [DllImport("user32.dll")] static extern IntPtr DispatchMessage(
  ref NativeMessage message);
 [DllImport("user32.dll", SetLastError=true)]
 static extern bool PostThreadMessage(uint thread, uint message,
  IntPtr wp, IntPtr lp);
 [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

 /// <summary>
 /// CompareExchange with null for both values is an atomic read that never changes the field, so
 /// any thread sees the latest published Session.
 /// </summary>
 Session Current { get { return Interlocked.CompareExchange(ref session, null, null); } }
 void Publish(Session value) { Interlocked.Exchange(ref session, value); }

 internal PointerGuard(IntPtr game, IntPtr viewer,
  uint gamePid, uint viewerPid, Rectangle screen,
  InputJournal log, Action signal) {
  source = game; host = viewer; sourcePid = gamePid; hostPid = viewerPid;
  journal = log; notify = signal;
  callback = WindowEvent;
  thread = new Thread(Run);
  thread.IsBackground = true;
  thread.Name = "MELTETIX resize focus events";
  thread.SetApartmentState(ApartmentState.STA);
  thread.Start();
  // The constructor blocks up to three seconds for the hook thread; Run sets ready on success and
  // also in finally, so faulted must be checked to tell a failed start from a good one.
  if (!ready.WaitOne(3000) || faulted) {
   Dispose();
   throw new InvalidOperationException("Cannot start the " +
    "independent focus observer.");
  }
 }

 internal bool FocusLost {
  get { lock (gate) return focusLost; }
 }
 internal bool Faulted { get { return faulted; } }
 internal bool Active { get { return !closing && Current.Active; } }

 internal void PreparePlay() {
  lock (gate) {
   focusLost = false;
   lostToExternal = false;
   releasedButtons = 0;
  }
 }

 /// <summary>
 /// Reading and clearing happen under one lock, so a loss reported by the hook thread is handed to
 /// exactly one caller.
 /// </summary>
 internal bool TakeFocusLoss(out bool external) {
  lock (gate) {
   external = lostToExternal;
   bool value = focusLost;
   focusLost = false;
   lostToExternal = false;
   return value;
  }
 }

 internal uint TakeReleasedButtons() {
  lock (gate) {
   uint value = releasedButtons;
   releasedButtons = 0;
   return value;
  }
 }

 bool Owns(IntPtr window) {
  return Win.RelatedWindow(window, source, host, sourcePid, hostPid);
 }

 internal static uint PressedButtons() {
  uint buttons = 0;
  if ((Win.GetAsyncKeyState(Win.VkLButton) & 0x8000) != 0)
   buttons |= InputDelivery.Left;
  if ((Win.GetAsyncKeyState(Win.VkRButton) & 0x8000) != 0)
   buttons |= InputDelivery.Right;
  if ((Win.GetAsyncKeyState(Win.VkMButton) & 0x8000) != 0)
   buttons |= InputDelivery.Middle;
  if ((Win.GetAsyncKeyState(Win.VkXButton1) & 0x8000) != 0)
   buttons |= InputDelivery.X1;
  if ((Win.GetAsyncKeyState(Win.VkXButton2) & 0x8000) != 0)
   buttons |= InputDelivery.X2;
  return buttons;
 }

 /// <summary>
 /// Refuses an empty area, and refuses while focus sits outside the game or viewer or while an
 /// earlier loss has not been taken.
 /// </summary>
 internal bool Arm(Rectangle area) {
  if (area.Width <= 0 || area.Height <= 0 || closing || faulted ||
      !Owns(Win.GetForegroundWindow()))
   return false;
  Session state;
  lock (gate) {
   if (closing || faulted || focusLost) return false;
   state = new Session(area, true);
   Publish(state);
  }
  Interlocked.Increment(ref Checks);
  Win.Rect clip = new Win.Rect(area);
  bool applied = Win.ClipCursor(ref clip);
  // The foreground can change or Disarm can run between publishing and ClipCursor; in that case
  // the session, if still current, is ended and the clip just applied is undone so it cannot
  // outlive the session.
  if (closing || !ReferenceEquals(Current, state) ||
      !Owns(Win.GetForegroundWindow())) {
   lock (gate) if (ReferenceEquals(Current, state))
    Publish(new Session(state.Area, false));
   UnclipKnown(state);
   return false;
  }
  if (applied) Interlocked.Increment(ref Repairs);
  else {
   Interlocked.Increment(ref Failures);
   Disarm();
  }
  return applied;
 }

 /// <summary>
 /// Unclips only when the current system clip still equals this session's area, so a clip set by
 /// another program or a newer session is left alone.
 /// </summary>
 void UnclipKnown(Session state) {
  Session current = Current;
  // A newer active session with the same area owns the same clip, so removing it here would undo
  // that session.
  if (!ReferenceEquals(current, state) && current.Active &&
      current.Area == state.Area) return;
  Win.Rect stored;
  if (state.Active && Win.GetClipCursor(out stored) &&
      stored.Rectangle == state.Area)
   Win.UnclipCursor(IntPtr.Zero);
 }

 internal void Disarm() {
  Session previous;
  lock (gate) {
   previous = Current;
   // The area is kept in the inactive session so UnclipKnown can still compare against it.
   Publish(new Session(previous.Area, false));
  }
  if (previous.Active) UnclipKnown(previous);
 }

 void WindowEvent(IntPtr hook, uint eventId, IntPtr window,
  int objectId, int childId, uint eventThread, uint time) {
  // Runs on the hook thread inside its message loop; any exception is caught because it would
  // otherwise end the process from a native callback.
  if (closing) return;
  try {
   // With no active session, only foreground changes are passed on so the caller can re-arm.
   if (!Current.Active) {
    if (eventId == Win.EventSystemForeground && notify != null) notify();
    return;
   }
   if (eventId == EventObjectDestroy) {
    if (objectId != 0 || childId != 0 || (window != source &&
        window != host)) return;
   }
   if (eventId == Win.EventSystemMinimizeStart &&
       window != source && window != host) return;
   IntPtr foreground = Win.GetForegroundWindow();
   // Focus moving between the game and viewer windows keeps the clip.
   if (eventId == Win.EventSystemForeground && Owns(foreground)) {
    if (notify != null) notify();
    return;
   }
   // Buttons are sampled before the release, so presses that would be lost with focus are
   // remembered.
   uint buttons = PressedButtons();
   bool external = foreground != IntPtr.Zero && !Owns(foreground);
   Session state;
   lock (gate) {
    state = Current;
    // Rechecked under the lock because Disarm or another event may have already ended this
    // session.
    if (!state.Active || closing) return;
    Publish(new Session(state.Area, false));
    focusLost = true;
    lostToExternal = external;
    releasedButtons |= buttons;
   }
   Interlocked.Increment(ref Checks);
   UnclipKnown(state);
   Win.SetSystemCursorVisible(true);
   journal.Add("event-release", "event=" + eventId +
    " hwnd=" + window);
   if (notify != null) notify();
  } catch (Exception ex) {
   faulted = true;
   Disarm();
   lock (gate) focusLost = true;
   journal.Add("focus-observer-failure", ex.Message);
   if (notify != null) notify();
  }
 }

 void Run() {
  IntPtr fore = IntPtr.Zero, min = IntPtr.Zero;
  IntPtr gameDestroy = IntPtr.Zero, viewerDestroy = IntPtr.Zero;
  try {
   threadId = GetCurrentThreadId();
   NativeMessage message;
   // Peeking once creates the thread's message queue, so PostThreadMessage from Dispose can reach
   // it.
   PeekMessage(out message, IntPtr.Zero, 0, 0, 0);
   fore = Win.SetWinEventHook(Win.EventSystemForeground,
    Win.EventSystemForeground, IntPtr.Zero, callback, 0, 0, 0);
   min = Win.SetWinEventHook(Win.EventSystemMinimizeStart,
    Win.EventSystemMinimizeStart, IntPtr.Zero, callback, 0, 0, 0);
   // The event is hooked per process id; with a shared process a second hook would report each
   // event twice.
   gameDestroy = Win.SetWinEventHook(EventObjectDestroy,
    EventObjectDestroy, IntPtr.Zero, callback, sourcePid, 0, 0);
   if (hostPid != sourcePid) {
    viewerDestroy = Win.SetWinEventHook(EventObjectDestroy,
     EventObjectDestroy, IntPtr.Zero, callback, hostPid, 0, 0);
   }
   if (fore == IntPtr.Zero || min == IntPtr.Zero ||
       gameDestroy == IntPtr.Zero ||
       (hostPid != sourcePid && viewerDestroy == IntPtr.Zero))
    throw new InvalidOperationException(
     "WinEvent registration failed.");
   ready.Set();
   int result;
   while (!closing) {
    result = GetMessage(out message, IntPtr.Zero, 0, 0);
    // GetMessage returns 0 for the quit message Dispose posts and -1 on failure.
    if (result == 0) break;
    if (result < 0) throw new InvalidOperationException(
     "Focus observer message loop failed.");
    TranslateMessage(ref message);
    DispatchMessage(ref message);
   }
  } catch (Exception ex) {
   faulted = true;
   Disarm();
   lock (gate) focusLost = true;
   journal.Add("focus-observer-stopped", ex.Message);
   if (notify != null) notify();
  } finally {
   if (fore != IntPtr.Zero) Win.UnhookWinEvent(fore);
   if (min != IntPtr.Zero) Win.UnhookWinEvent(min);
   if (gameDestroy != IntPtr.Zero)
    Win.UnhookWinEvent(gameDestroy);
   if (viewerDestroy != IntPtr.Zero) Win.UnhookWinEvent(viewerDestroy);
   ready.Set();
  }
 }

 public void Dispose() {
  if (closing) return;
  closing = true;
  Disarm();
  if (threadId != 0) PostThreadMessage(threadId, Win.MessageQuit,
   IntPtr.Zero, IntPtr.Zero);
  // Joining from the hook thread itself would deadlock; ready is disposed only once the thread has
  // surely left Run, which sets it in finally.
  if (!ReferenceEquals(Thread.CurrentThread, thread) &&
      thread.Join(1000)) ready.Dispose();
 }

 sealed class Session {
  internal readonly Rectangle Area;
  internal readonly bool Active;
  internal Session(Rectangle area, bool active) {
   Area = area; Active = active;
  }
 }

 struct NativeMessage {
  internal IntPtr Window;
  internal uint Id;
  internal UIntPtr WParam;
  internal IntPtr LParam;
  internal uint Time;
  internal Point Point;
  internal uint Private;
 }
}
