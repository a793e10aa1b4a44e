using System;
using System.Drawing;
using System.Threading;

/// <summary>
/// Does the caller's part on the stand-in desktop: confines the pointer to the area given as
/// x y width height, delivers a press, lets the pointer go when focus moves to another program,
/// then delivers the release.
/// </summary>
static class Program {
 static int Main(string[] args) {
  if (args.Length != 4) {
   Console.WriteLine("usage: Example x y width height");
   return 2;
  }
  Rectangle area = new Rectangle(int.Parse(args[0]), int.Parse(args[1]),
   int.Parse(args[2]), int.Parse(args[3]));
  IntPtr game = Desktop.Open(100), viewer = Desktop.Open(200),
   other = Desktop.Open(300);
  Desktop.Focus(game);
  AutoResetEvent signal = new AutoResetEvent(false);
  PointerGuard guard = new PointerGuard(game, viewer, 100, 200,
   new Rectangle(0, 0, 1920, 1080), new InputJournal(Console.Out),
   () => signal.Set());
  InputDelivery delivery = new InputDelivery(game);
  bool armed = guard.Arm(area);
  Console.WriteLine("armed: " + armed + ", clip: " + Clip());
  if (!armed) {
   guard.Dispose();
   return 1;
  }
  delivery.Start(Win.WmLButtonDown, (IntPtr)InputDelivery.Left,
   (IntPtr)0x00200010);
  uint message; IntPtr wp, lp;
  Desktop.LastMessage(game, out message, out wp, out lp);
  Console.WriteLine("press: " + delivery.LastPath + ", arrived 0x" +
   message.ToString("X") + " wp=" + wp + " lp=0x" + lp.ToString("X"));
  Desktop.Button(Win.VkLButton, true);
  Desktop.Focus(other);
  if (!signal.WaitOne(5000)) Console.WriteLine("no signal");
  bool external;
  bool lost = guard.TakeFocusLoss(out external);
  Console.WriteLine("focus lost: " + lost + ", to another program: " +
   external + ", buttons held: " + guard.TakeReleasedButtons() +
   ", clip: " + Clip());
  Desktop.Button(Win.VkLButton, false);
  bool released = delivery.Start(0x202, IntPtr.Zero, (IntPtr)0x00200010);
  Desktop.LastMessage(game, out message, out wp, out lp);
  Console.WriteLine("release: " + released + ", arrived 0x" +
   message.ToString("X"));
  guard.Dispose();
  Console.WriteLine("disposed, clip: " + Clip());
  return 0;
 }

 static Rectangle Clip() {
  Win.Rect clip;
  Win.GetClipCursor(out clip);
  return clip.Rectangle;
 }
}
