/*
 * Runs small towers through the native physics core and checks where their points end up and which
 * connectors break. Simulate calls InitComputingCore with the ground height of 400, steps 0.05 at
 * a time, then calls UpdateData and Cleanup, and the tests read each point's State only after
 * that. The last test builds two equal towers and switches one to the managed step through the
 * private UseComputingCore field, so the same 200 steps are compared point by point.
 */
using System;
using System.Reflection;
using Babel;
using Xunit;

namespace BabelTests
{
	/// <summary>
	/// The native computing core, through BabelTower's InitComputingCore, Step, UpdateData and
	/// Cleanup; the ground (LowestPoint) is at 400.
	/// </summary>
	public class ComputingCoreTests
	{
		const float Ground = 400;

		/// <summary>
		/// Each step is 0.05, so 3000 steps cover 150 time units and 200 steps cover 10.
		/// </summary>
		static void Simulate(BabelTower Tower, int Steps)
		{
			Tower.InitComputingCore(Ground);
			for (int i = 0; i < Steps; i++)
				Tower.Step(0.05f);
			Tower.UpdateData();
			Tower.Cleanup();
		}

		static ConnectionPoint Point(BabelTower Tower, int Index)
		{
			return (ConnectionPoint)Tower.ConnectionPoints[Index];
		}

		[Fact]
		public void SteelTriangleOnConstPointsStaysUp()
		{
			BabelTower tower = Data.Triangle(Data.Environment(5));
			Simulate(tower, 3000);
			// The apex is built at y 340, which is 60 above the ground at 400, so the range allows
			// a few units of sag.
			Assert.InRange(BabelHelper.CalculateMaxHeight(tower, Ground), 55, 61);
			// The left end stays exactly at x 100 after 3000 steps.
			Assert.Equal(100, Point(tower, 0).State.X);
			foreach (Connector c in tower.Connectors)
				Assert.False(c.Broken);
		}

		[Fact]
		public void FreeBarFallsAndRestsOnTheGround()
		{
			BabelTower tower = Data.Tower(Data.Environment(5));
			// A lone bar at y 100, 300 above the ground, with nothing holding it.
			Data.Add(tower, "Steel", 200, 100, 260, 100);
			Simulate(tower, 2000);
			foreach (ConnectionPoint cp in tower.ConnectionPoints)
				Assert.InRange(cp.State.Y, Ground - 1, Ground);
			Assert.Equal(0, BabelHelper.CalculateMaxHeight(tower, Ground), 0);
		}

		[Fact]
		public void StretchedPastMaxPBreaks()
		{
			BabelTower tower = Data.Tower(Data.Environment(5));
			// 60 apart on the const points, but 50 long: 120 %, past Steel's 9 %.
			tower.AddConnector(new Steel(new ConnectionPoint(100, 400, false), new ConnectionPoint(160, 400, false), 50), null, true);
			Simulate(tower, 1);
			Connector steel = (Connector)tower.Connectors[0];
			Assert.True(steel.Broken);
			// The ends are 60 apart on a bar 50 long: 60 / 50 = 120 %.
			Assert.Equal(120, steel.LengthPercent);
		}

		[Fact]
		public void SlackRopePushesNothing()
		{
			BabelTower tower = Data.Tower(Data.Environment(5));
			// 40 apart but 60 long; a steel rod so squeezed would push the ends apart.
			tower.AddConnector(new SteelRope(new ConnectionPoint(200, 100, false), new ConnectionPoint(240, 100, false), 60), null, true);
			Simulate(tower, 20);
			// The ends stay 40 apart to 3 places and LengthPercent stays 100, while the next check
			// shows the rope fell below y 100.
			Assert.Equal(40, Point(tower, 1).State.X - Point(tower, 0).State.X, 3);
			Assert.True(Point(tower, 0).State.Y > 100);
			Connector rope = (Connector)tower.Connectors[0];
			Assert.False(rope.Broken);
			Assert.Equal(100, rope.LengthPercent);
		}

		[Fact]
		public void NativeStepMatchesTheManagedStep()
		{
			Func<BabelTower> build = delegate
			{
				BabelTower tower = Data.Triangle(Data.Environment(5));
				Data.Add(tower, "Steel", 140, 340, 180, 300);
				Data.Add(tower, "Steel rope", 180, 300, 160, 400);
				return tower;
			};
			BabelTower native = build(), managed = build();
			// Only the second tower is switched; the native one keeps the default.
			typeof(BabelTower).GetField("UseComputingCore", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(managed, false);

			Simulate(native, 200);
			// The managed tower is stepped with no InitComputingCore, UpdateData or Cleanup, and
			// its points are read right away.
			for (int i = 0; i < 200; i++)
				managed.Step(0.05f);
			for (int i = 0; i < native.ConnectionPoints.Count; i++)
			{
				Assert.Equal(Point(managed, i).State.X, Point(native, i).State.X, 2);
				Assert.Equal(Point(managed, i).State.Y, Point(native, i).State.Y, 2);
			}
			// Point 3 ended below y 300, so the two runs agree on points that actually moved.
			Assert.True(Point(native, 3).State.Y > 300);
		}
	}
}
