/*
 * Tests that building, removing and saving a tower update the edit environment's piece counts.
 * Each connector added takes one piece of its material, and removing a point returns the pieces of
 * its connectors. Writing a tower to XML and reading it back rebuilds the same connectors, shares
 * the same points and takes the pieces again.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Babel;
using Xunit;

namespace BabelTests
{
	/// <summary>
	/// The tower model over an edit environment, and its XML as Save Tower and Open Tower use it.
	/// </summary>
	public class TowerTests
	{
		[Fact]
		public void BuildingUsesTheEnvironmentsPieces()
		{
			EditEnvironment env = Data.Environment(2);
			BabelTower tower = Data.Tower(env);
			Connector first = Data.Add(tower, "Steel", 100, 400, 160, 400);
			Assert.Single(tower.Connectors);
			Assert.True(first.A.Pinned && first.B.Pinned);
			// With two Steel pieces available, the one connector leaves one.
			Assert.Equal(1, env.FindToolByName("Steel").Count);
			// A connector between points already joined adds nothing.
			Data.Add(tower, "Steel", 160, 400, 100, 400);
			Assert.Single(tower.Connectors);

			// Longer than the material allows (Steel: 80).
			Exception tooLong = Assert.ThrowsAny<Exception>(() => Data.Add(tower, "Steel", 100, 400, 100, 300));
			// The point pair is 100 apart, over the 80 Steel allows, and the length error arrives
			// wrapped as the inner exception.
			Assert.IsType<ConnectorToLongException>(tooLong.InnerException);

			Data.Add(tower, "Steel", 100, 400, 140, 340);
			// Both Steel pieces are in use, so a third Steel connector is refused.
			TooManyConnectorsUsed used = Assert.Throws<TooManyConnectorsUsed>(() => Data.Add(tower, "Steel", 160, 400, 140, 340));
			Assert.Equal("There were used too many connectors of type Steel.", used.ToString());
			Assert.Equal(2, tower.Connectors.Count);
			// The points are (100,400), (160,400) and (140,340).
			Assert.Equal(3, tower.ConnectionPoints.Count);
		}

		[Fact]
		public void RemovePointRemovesItsConnectorsAndGivesThemBack()
		{
			EditEnvironment env = Data.Environment(5);
			BabelTower tower = Data.Triangle(env);
			ConnectionPoint top = tower.FindConnectionPoint(140, 340, 10);
			tower.RemovePoint(top, null);
			Assert.Single(tower.Connectors);
			Assert.Equal(2, tower.ConnectionPoints.Count);
			Assert.Null(tower.FindConnectionPoint(140, 340, 10));
			// The triangle takes three of the five Steel pieces, leaving two, and the top point's
			// two connectors return to make four.
			Assert.Equal(4, env.FindToolByName("Steel").Count);
		}

		[Fact]
		public void TowerXmlReadsBackAsOpenTowerReadsIt()
		{
			EditEnvironment env = Data.Environment(5);
			BabelTower tower = Data.Triangle(env);
			Data.Add(tower, "Steel rope", 100, 400, 40, 400);
			StringWriter text = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(text);
			writer.WriteStartDocument(true);
			writer.WriteStartElement("Tower");
			writer.WriteElementString("Environment", "test.xgr");
			tower.Serialize(writer, env);
			writer.WriteEndElement();
			writer.Close();
			// A space is not allowed in an XML element name, so it is written encoded as _x0020_.
			Assert.Contains("<Steel_x0020_rope>", text.ToString());

			// Reset restores the pieces, so the counts checked below come only from reading the
			// XML.
			env.Reset();
			XmlTextReader reader = new XmlTextReader(new StringReader(text.ToString()));
			// ReadStartElement skips the XML declaration and consumes the opening Tower element.
			reader.ReadStartElement();
			Assert.Equal("test.xgr", reader.ReadElementString());
			BabelTower read = BabelTower.Deserialize(reader, env);
			Assert.Equal(4, read.Connectors.Count);
			Assert.Equal(4, read.ConnectionPoints.Count);
			for (int i = 0; i < 4; i++)
			{
				Connector a = (Connector)tower.Connectors[i], b = (Connector)read.Connectors[i];
				Assert.Equal(a.GetType(), b.GetType());
				Assert.True(a == b);
				// The lengths are compared to three decimal places.
				Assert.Equal(a.OriginalLength, b.OriginalLength, 3);
			}
			// Points are shared and pinned again, and the pieces are counted as used.
			Assert.Same(((Connector)read.Connectors[0]).A, ((Connector)read.Connectors[1]).A);
			Assert.True(((Connector)read.Connectors[0]).B.Pinned);
			Assert.Equal(2, env.FindToolByName("Steel").Count);
			Assert.Equal(4, env.FindToolByName("Steel rope").Count);
		}
	}
}
