// Stand-in for the game's ZNet, Localization and Vector2i.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() { instance = this; }

    /// Runs when the world is left and the network object goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// This stand-in has no translations, so text comes back as it is.
    public string Localize(string text) { return text; }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
