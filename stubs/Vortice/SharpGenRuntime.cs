// Stand-in for the SharpGen.Runtime package (the COM plumbing of the Vortice bindings): only what
// the capture code calls, for the display stand-in in this folder. Not the real bindings.
namespace SharpGen.Runtime;

/// <summary>Bir HRESULT: negatif kod hatadir.</summary>
public readonly record struct Result(int Code)
{
    public static readonly Result Ok = new(0);

    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    public override string ToString() => $"HRESULT: [0x{Code:X8}]";
}

/// <summary>
/// COM nesnesinin yerine gecer: referans sayar; son Dispose'da Release calisir.
/// QueryInterface ayni nesneyi (ya da sarmaladigini) bir referans daha alarak verir.
/// </summary>
public abstract class ComObject : IDisposable
{
    private int _references = 1;

    /// <summary>Bu nesnenin T olarak verdigi arayuz; T degilse InvalidCastException (E_NOINTERFACE).</summary>
    public T QueryInterface<T>() where T : ComObject
    {
        T target = Inner as T ?? (T)this;
        Interlocked.Increment(ref target._references);
        return target;
    }

    /// <summary>QueryInterface'in this disinda verebildigi nesne (ornegin bir yuzeyin dokusu).</summary>
    protected virtual ComObject? Inner => null;

    protected virtual void Release() { }

    public void Dispose()
    {
        if (Interlocked.Decrement(ref _references) == 0)
        {
            Release();
        }
    }
}
