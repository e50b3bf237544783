/* Sched.cs
 * Simple coroutine scheduler.
 */

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace svgViewer
{
    /// <summary>
    /// One shared list of iterator routines, each advanced one step per Update call; the caller
    /// decides when and how often Update runs.
    /// </summary>
    class Sched
    {
        #region Necessary variables
        public static Sched Instance
        {
            get { return instance; }
        }
        static Sched instance = new Sched();
        #endregion
    
        #region Coroutines

        /// <summary>
        /// finished is set once the iterator ends; waitForCoroutine holds a coroutine the routine
        /// yielded and must wait for.
        /// </summary>
        public class Coroutine
        {
            public Coroutine(IEnumerator routine)
            {
                this.routine = routine;
            }

            public IEnumerator routine;
            public Coroutine waitForCoroutine;
            public bool finished;
        }
        #endregion

        #region Main Functions

        List<Coroutine> coroutines = new List<Coroutine>();

        private Sched() { }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);

            coroutines.Add(coroutine);

            return coroutine;
        }

        public void Update()
        {
            // The generic call picks LINQ's Reverse, which iterates a buffered copy, so removing
            // items inside the loop is allowed. List.Reverse would reverse in place and return
            // nothing.
            foreach (var item in coroutines.Reverse<Coroutine>())
            {
                
                    if (item.routine.Current is Coroutine) item.waitForCoroutine = item.routine.Current as Coroutine;

                    if (item.waitForCoroutine != null && item.waitForCoroutine.finished) item.waitForCoroutine = null;

                    // A routine still waiting on an unfinished coroutine is not advanced this
                    // round.
                    if (item.waitForCoroutine == null)
                    {
                        if (item.routine.MoveNext())
                        {
                            item.finished = false;
                        }
                        else
                        {
                            coroutines.Remove(item);
                            item.finished = true;
                        }
                    }
                
            }
        }
        #endregion
    }
}
