using System;
using System.Runtime.InteropServices;

/// <summary>
/// Sends one mouse message to a single window, trying posting first, then a notify send, then a
/// bounded synchronous send, and remembers which path worked.
/// </summary>
internal sealed class InputDelivery {
 internal delegate bool Sender(IntPtr window, uint message,
  IntPtr wp, IntPtr lp);

 /// <summary>
 /// Values match the MK_ flags of mouse message wParam, so they combine with bit masks.
 /// </summary>
 internal const uint Left = 1, Right = 2, Middle = 16, X1 = 32, X2 = 64;
 const uint SmtoErrorOnExit = 0x20;

 readonly IntPtr target;
 readonly uint targetPid;
 readonly Func<bool> validateTarget;
 readonly Sender post;
 readonly Sender notify;
 /// <summary>
 /// A send that waits at most 40 ms and fails rather than blocking when the target is hung or
 /// exiting.
 /// </summary>
 readonly Sender startupCompatibility;
 bool preferNotify;
 internal int PostError, NotifyError, CompatibilityError;
 internal long CompatibilityCalls;

 [DllImport("user32.dll", CharSet=CharSet.Unicode,
  SetLastError=true)] static extern bool SendNotifyMessage(
  IntPtr window, uint message, IntPtr wp, IntPtr lp);
 [DllImport("user32.dll", CharSet=CharSet.Unicode,
  SetLastError=true)] static extern IntPtr SendMessageTimeout(
  IntPtr window, uint message, IntPtr wp, IntPtr lp,
  uint flags, uint timeout, out UIntPtr result);

 internal InputDelivery(IntPtr window) : this(window,
  Win.PostMessage, SendNotifyMessage, BoundedStartup) { }

 internal InputDelivery(IntPtr window, Func<bool> validator)
  : this(window) { validateTarget = validator; }

 internal string LastPath = "none";

 internal InputDelivery(IntPtr window, Sender postMessage,
  Sender notifyMessage, Sender compatibility) {
  target = window;
  Win.GetWindowThreadProcessId(target, out targetPid);
  post = postMessage;
  notify = notifyMessage;
  startupCompatibility = compatibility;
 }

 static bool BoundedStartup(IntPtr window, uint message,
  IntPtr wp, IntPtr lp) {
  UIntPtr result;
  return SendMessageTimeout(window, message, wp, lp,
   Win.SmtoAbortIfHung | SmtoErrorOnExit, 40, out result)
   != IntPtr.Zero;
 }

 bool ValidTarget() {
  if (!Win.IsWindow(target)) return false;
  if (validateTarget != null) return validateTarget();
  uint pid;
  Win.GetWindowThreadProcessId(target, out pid);
  // A pid of 0 on either side means it could not be read, which is accepted rather than treated as
  // a replaced window.
  return targetPid == 0 || pid == 0 || pid == targetPid;
 }

 static bool Try(Sender sender, IntPtr window, uint message,
  IntPtr wp, IntPtr lp, out int error) {
  // Last error is cleared so a failure that sets no code reports 0 instead of a stale value.
  Win.SetLastError(0);
  bool value = sender(window, message, wp, lp);
  error = value ? 0 : Marshal.GetLastWin32Error();
  return value;
 }

 internal static uint ButtonForDown(uint message, IntPtr wp) {
  if (message == Win.WmLButtonDown ||
      message == Win.WmLButtonDblclk)
   return Left;
  if (message == Win.WmRButtonDown ||
      message == Win.WmRButtonDblclk)
   return Right;
  if (message == Win.WmMButtonDown ||
      message == Win.WmMButtonDblclk)
   return Middle;
  if (message == Win.WmXButtonDown ||
      message == Win.WmXButtonDblclk)
   return (wp.ToInt64() >> 16 & 0xFFFF) == Win.XButton1
    ? X1 : X2;
  return 0;
 }

 /// <summary>
 /// Only button-down and double-click messages take the full chain; everything else goes through
 /// Release.
 /// </summary>
 internal bool Start(uint message, IntPtr wp, IntPtr lp) {
  if (ButtonForDown(message, wp) == 0)
   return Release(message, wp, lp);
  PostError = NotifyError = CompatibilityError = 0;
  if (!ValidTarget()) {
   LastPath = "invalid-target";
   return false;
  }
  if (!preferNotify && Try(post, target, message, wp, lp,
      out PostError)) {
   LastPath = "post";
   return true;
  }
  if (Try(notify, target, message, wp, lp, out NotifyError)) {
   // Once notify has worked, later messages skip posting so down and up messages travel by the
   // same path.
   preferNotify = true;
   LastPath = "notify";
   return true;
  }
  CompatibilityCalls++;
  if (Try(startupCompatibility, target, message, wp, lp,
      out CompatibilityError)) {
   LastPath = "startup-compatibility";
   return true;
  }
  LastPath = "failed";
  return false;
 }

 internal bool Release(uint message, IntPtr wp, IntPtr lp) {
  if (!ValidTarget()) return false;
  int error;
  // The synchronous compatibility send is never used for releases, so an up message cannot block.
  if (preferNotify && Try(notify, target, message, wp, lp,
      out error)) return true;
  if (Try(post, target, message, wp, lp, out error)) return true;
  if (Try(notify, target, message, wp, lp, out error)) {
   preferNotify = true;
   return true;
  }
  return false;
 }

 internal string FailureDescription {
  get {
   return LastPath == "invalid-target"
    ? "game window validation failed"
    : "PostMessage=" + PostError + ", notify=" + NotifyError +
      ", compatibility=" + CompatibilityError;
  }
 }
}
