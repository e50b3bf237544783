using System.Collections;
using System.Collections.Generic;
using svgViewer;
using Xunit;

public class SchedTests
{
    // Counts how often the scheduler advances it; it yields null for the given number of steps
    class CountingRoutine : IEnumerator
    {
        public int Moves;
        public int Steps;

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return ++Moves <= Steps;
        }

        public void Reset()
        {
        }
    }

    static IEnumerator Waiting(List<string> log, CountingRoutine inner, Sched.Coroutine wait)
    {
        log.Add("start");
        yield return wait;
        log.Add("resumed after " + inner.Moves + " moves of the inner routine");
    }

    // Job 9: a routine that yields another coroutine waits until that one has finished
    [Fact]
    public void YieldedCoroutineIsAwaitedAndFinishedRoutinesStop()
    {
        var log = new List<string>();
        var inner = new CountingRoutine { Steps = 2 };
        var coroutine = Sched.Instance.StartCoroutine(inner);
        Sched.Instance.StartCoroutine(Waiting(log, inner, coroutine));

        for (int i = 0; i < 6; i++)
        {
            Sched.Instance.Update();
        }

        // Two steps and the final MoveNext that ends it; a finished routine is not advanced again
        Assert.Equal(new[] { "start", "resumed after 3 moves of the inner routine" }, log);
        Assert.Equal(3, inner.Moves);
        Assert.True(coroutine.finished);
    }
}
