using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InputDeliveryTests {
 [Fact]
 public void ButtonForDownTellsEachButton() {
  Assert.Equal(InputDelivery.Left, InputDelivery.ButtonForDown(Win.WmLButtonDown, IntPtr.Zero));
  Assert.Equal(InputDelivery.Left, InputDelivery.ButtonForDown(Win.WmLButtonDblclk, IntPtr.Zero));
  Assert.Equal(InputDelivery.Right, InputDelivery.ButtonForDown(Win.WmRButtonDown, IntPtr.Zero));
  Assert.Equal(InputDelivery.Right, InputDelivery.ButtonForDown(Win.WmRButtonDblclk, IntPtr.Zero));
  Assert.Equal(InputDelivery.Middle, InputDelivery.ButtonForDown(Win.WmMButtonDown, IntPtr.Zero));
  Assert.Equal(InputDelivery.Middle, InputDelivery.ButtonForDown(Win.WmMButtonDblclk, IntPtr.Zero));
  Assert.Equal(InputDelivery.X1, InputDelivery.ButtonForDown(Win.WmXButtonDown, (IntPtr)0x10000));
  Assert.Equal(InputDelivery.X2, InputDelivery.ButtonForDown(Win.WmXButtonDblclk, (IntPtr)0x20000));
  Assert.Equal(0u, InputDelivery.ButtonForDown(0x202, IntPtr.Zero));
 }

 [Fact]
 public void PressAndReleaseReachTheGame() {
  IntPtr game = Desktop.Open(100);
  InputDelivery delivery = new InputDelivery(game);
  uint message; IntPtr wp, lp;
  Assert.True(delivery.Start(Win.WmLButtonDown, (IntPtr)1, (IntPtr)0x00200010));
  Assert.Equal("post", delivery.LastPath);
  Assert.True(Desktop.LastMessage(game, out message, out wp, out lp));
  Assert.Equal(Win.WmLButtonDown, message);
  Assert.Equal((IntPtr)1, wp);
  Assert.Equal((IntPtr)0x00200010, lp);
  Assert.True(delivery.Start(0x202, IntPtr.Zero, (IntPtr)0x00200010));
  Assert.True(Desktop.LastMessage(game, out message, out wp, out lp));
  Assert.Equal(0x202u, message);
 }

 static InputDelivery.Sender Refuse(uint error, Action called) {
  return (window, message, wp, lp) => {
   if (called != null) called();
   Win.SetLastError(error);
   return false;
  };
 }

 [Fact]
 public void NotifyIsKeptOnceItHasWorked() {
  IntPtr game = Desktop.Open(100);
  int posts = 0, notifies = 0;
  InputDelivery delivery = new InputDelivery(game, Refuse(5, () => posts++),
   (window, message, wp, lp) => { notifies++; return true; }, Refuse(6, null));
  Assert.True(delivery.Start(Win.WmLButtonDown, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal("notify", delivery.LastPath);
  Assert.Equal(5, delivery.PostError);
  Assert.True(delivery.Start(Win.WmRButtonDown, IntPtr.Zero, IntPtr.Zero));
  Assert.True(delivery.Start(0x205, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal(1, posts);
  Assert.Equal(3, notifies);
  Assert.Equal(0, delivery.CompatibilityCalls);
 }

 [Fact]
 public void RefusedEverywhereReportsTheThreeErrors() {
  IntPtr game = Desktop.Open(100);
  InputDelivery delivery = new InputDelivery(game, Refuse(5, null),
   Refuse(1400, null), Refuse(1460, null));
  Assert.False(delivery.Start(Win.WmLButtonDown, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal("failed", delivery.LastPath);
  Assert.Equal(1, delivery.CompatibilityCalls);
  Assert.Equal("PostMessage=5, notify=1400, compatibility=1460",
   delivery.FailureDescription);
  Assert.False(delivery.Release(0x202, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal(1, delivery.CompatibilityCalls);
 }

 [Fact]
 public void InvalidTargetIsNotSentTo() {
  IntPtr game = Desktop.Open(100);
  InputDelivery refused = new InputDelivery(game, () => false);
  Assert.False(refused.Start(Win.WmLButtonDown, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal("invalid-target", refused.LastPath);
  InputDelivery closed = new InputDelivery(game);
  Desktop.Close(game);
  Assert.False(closed.Start(Win.WmLButtonDown, IntPtr.Zero, IntPtr.Zero));
  Assert.Equal("invalid-target", closed.LastPath);
  Assert.Equal("game window validation failed", closed.FailureDescription);
 }
}
