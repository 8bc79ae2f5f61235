using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The stand-in and SysResource hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of every test: an empty scene, cache and catalog, with the console captured as the log.
/// </summary>
public abstract class StandInScene : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();

    protected StandInScene()
    {
        SysResource.ClearPool();
        Host.Reset();
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Console.SetOut(console);
    }

    protected string Log => log.ToString();

    /// <summary>No script threw: the stand-in logs a script's exception and plays on, as Unity does.</summary>
    protected void AssertNoScriptException() => Assert.DoesNotMatch("(?m)^Exception:", Log);

    protected static void PlayFrames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++) Host.PlayFrame(deltaTime);
    }

    protected static void AssertNextFrameDrawsNothing()
    {
        PlayFrames(1);
        Assert.Empty(Graphics.Draws);
    }

    protected static DrawCall[] DrawsOf(Material material) => Graphics.Draws.Where(d => d.material == material).ToArray();
}
