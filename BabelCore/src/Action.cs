/*
 * Holds one editing action as plain public state: its kind, a queue of connectors it concerns, a
 * move offset and a table of overwritten entries.
 */
using System;
using System.Collections.Generic;

namespace Babel
{
    public class Action
    {
        public enum ActionType
        {
            Delete,
            Add,
            Move
        }

        public ActionType Type;
        public System.Collections.Queue Connectors = new System.Collections.Queue();
        public float DX;
        public float DY;

        public System.Collections.Hashtable Overwritten = new System.Collections.Hashtable();

        public Action(ActionType Type)
        {
            this.Type = Type;
        }

        /// <summary>
        /// Always yields a Move action, so only moves carry an offset.
        /// </summary>
        public Action(float DX, float DY)
        {
            Type = ActionType.Move;
            this.DX = DX;
            this.DY = DY;
        }
    }
}
