/*
 * Two exceptions for connector rules: one carries the name of a tool with too few pieces left, the
 * other the maximum and requested lengths of an over-long connector.
 */
using System;

namespace Babel
{
	public class TooManyConnectorsUsed:Exception
	{
		protected string type;
		public TooManyConnectorsUsed(string Type)
		{
			type=Type;
		}
		public override string ToString()
		{
			return String.Format("There were used too many connectors of type {0}.",type);
		}
	}

	public class ConnectorToLongException:Exception
	{
		private float maxLen;
		private float acctLen;

		public ConnectorToLongException(float MaxLen, float AcctLen){
			maxLen=MaxLen;
			acctLen=AcctLen;
		}

		public override string ToString(){
			return String.Format("Connector too long. Max lengh {0}, actual length {1}",maxLen,acctLen);
		}
	}
}
