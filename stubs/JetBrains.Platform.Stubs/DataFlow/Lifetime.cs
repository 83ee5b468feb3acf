// Replacement for the vendor's lifetime type (namespace JetBrains.DataFlow): a scope that runs the
// actions added to it, last added first, when it is terminated. Only the members the callers use.
using System;
using System.Collections.Generic;

namespace JetBrains.DataFlow
{
    public sealed class Lifetime
    {
        private readonly object myLock = new object();
        private readonly Stack<Action> myActions = new Stack<Action>();

        public bool IsTerminated { get; private set; }

        /// <summary>
        /// An action added to a terminated lifetime runs at once.
        /// </summary>
        public void AddAction(Action action)
        {
            lock (myLock)
            {
                if (!IsTerminated)
                {
                    myActions.Push(action);
                    return;
                }
            }
            action();
        }

        public void Terminate()
        {
            Action[] actions;
            lock (myLock)
            {
                if (IsTerminated)
                    return;
                IsTerminated = true;
                actions = myActions.ToArray();
                myActions.Clear();
            }
            foreach (var action in actions)
                action();
        }
    }
}
