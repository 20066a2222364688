/*
 * Interfaces through which BabelTower asks the environment whether a position is pinned, reports
 * connector use and removal, and hands undoable actions to a history recorder.
 */
using System;

namespace Babel
{
	#region interface IEnvironmentInfoProvider
	public interface IEnvironmentInfoProvider
	{
		bool IsPointConst(float X, float Y);
		void RemoveConnector(Type ConnectorType);
		void UseConnector(Type ConnectorType);
		void UseConnectors(System.Collections.ArrayList Connectors);
		void CheckConnectors(System.Collections.ArrayList Connectors);
		void Reset();
	}
	#endregion

	#region interface IHistoryrecorder
	public interface IHistoryRecorder 
	{
		void AddAction(Action.ActionType Type);
		void AddAction(float DX, float DY);
		void AddConnectors(System.Collections.Queue Connectors);
		void AddConnector(Connector Connector);
		/// <summary>
		/// BabelTower passes true when the connector was already present.
		/// </summary>
		void AddConnector(Connector Connector, bool Overwriten);
	}
	#endregion
}
