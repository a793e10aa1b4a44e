using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

public class PointerGuardTests : IDisposable {
 static readonly Rectangle Screen = new Rectangle(0, 0, 1920, 1080);
 readonly Rectangle area = new Rectangle(100, 100, 800, 600);
 readonly IntPtr game = Desktop.Open(100), viewer = Desktop.Open(200),
  other = Desktop.Open(300);
 readonly AutoResetEvent signal = new AutoResetEvent(false);
 readonly StringWriter log = new StringWriter();
 readonly PointerGuard guard;

 public PointerGuardTests() {
  Desktop.Focus(game);
  guard = new PointerGuard(game, viewer, 100, 200, Screen,
   new InputJournal(log), () => signal.Set());
 }

 public void Dispose() {
  guard.Dispose();
  Desktop.Button(Win.VkLButton, false);
  Win.UnclipCursor(IntPtr.Zero);
 }

 static Rectangle Clip() {
  Win.Rect clip;
  Assert.True(Win.GetClipCursor(out clip));
  return clip.Rectangle;
 }

 [Fact]
 public void ConfinesAndLetsGoWhenFocusLeaves() {
  Assert.True(guard.Arm(area));
  Assert.Equal(area, Clip());
  Desktop.Button(Win.VkLButton, true);
  Desktop.Focus(other);
  Assert.True(signal.WaitOne(5000));
  Assert.Equal(Screen, Clip());
  Assert.Contains("event-release", log.ToString());
  Desktop.Focus(game);
  Assert.True(signal.WaitOne(5000));
  Assert.False(guard.Arm(area));
  bool external;
  Assert.True(guard.TakeFocusLoss(out external));
  Assert.True(external);
  Assert.False(guard.TakeFocusLoss(out external));
  Assert.Equal(InputDelivery.Left, guard.TakeReleasedButtons());
  Assert.Equal(0u, guard.TakeReleasedButtons());
  Assert.True(guard.Arm(area));
 }

 [Fact]
 public void ArmRefusesAnEmptyAreaAndForeignFocus() {
  Assert.False(guard.Arm(new Rectangle(100, 100, 0, 600)));
  Desktop.Focus(other);
  Assert.True(signal.WaitOne(5000));
  Assert.False(guard.Arm(area));
  Assert.Equal(Screen, Clip());
 }

 [Fact]
 public void ArmThatLosesFocusWhileClippingLeavesNoSession() {
  bool found = false;
  Thread flipper = new Thread(() => {
   for (int i = 0; i < 100000 && !found; i++) {
    Desktop.Focus(other);
    Desktop.Focus(game);
   }
  });
  flipper.Start();
  while (flipper.IsAlive && !found) {
   guard.Disarm();
   guard.PreparePlay();
   found = !guard.Arm(area) && guard.Active;
  }
  flipper.Join();
  Assert.False(found);
 }

 [Fact]
 public void FocusMovingToTheViewerKeepsTheClip() {
  Assert.True(guard.Arm(area));
  Desktop.Focus(viewer);
  Assert.True(signal.WaitOne(5000));
  Assert.Equal(area, Clip());
  bool external;
  Assert.False(guard.TakeFocusLoss(out external));
 }

 [Fact]
 public void MinimiseAndCloseLetGo() {
  foreach (Action end in new Action[] {
   () => Desktop.Minimize(game), () => Desktop.Close(game) }) {
   Assert.True(guard.Arm(area));
   end();
   Assert.True(signal.WaitOne(5000));
   Assert.Equal(Screen, Clip());
   bool external;
   Assert.True(guard.TakeFocusLoss(out external));
   Assert.False(external);
  }
 }

 [Fact]
 public void DisarmLeavesAnotherProgramsClipAndDisposeRemovesItsOwn() {
  Assert.True(guard.Arm(area));
  Win.Rect foreign = new Win.Rect(new Rectangle(0, 0, 50, 50));
  Win.ClipCursor(ref foreign);
  guard.Disarm();
  Assert.Equal(foreign.Rectangle, Clip());
  Assert.True(guard.Arm(area));
  guard.Dispose();
  Assert.Equal(Screen, Clip());
 }
}
