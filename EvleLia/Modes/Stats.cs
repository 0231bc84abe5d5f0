namespace EvleLia.Modes;

/// <summary>Ölçüm örnekleri: yüzdelikler ve tek satırlık özet (--bench).</summary>
public sealed class Stats(string name, string unit)
{
    private readonly List<double> _samples = [];

    public void Add(double value) => _samples.Add(value);

    /// <summary>En yakın sıra yöntemiyle p. yüzdelik (0..100); örnek yoksa 0.</summary>
    public double Percentile(double p)
    {
        if (_samples.Count == 0)
        {
            return 0;
        }

        var sorted = _samples.OrderBy(v => v).ToList();
        var rank = (int)Math.Ceiling(p / 100.0 * sorted.Count) - 1;
        return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
    }

    public string Summary() => _samples.Count == 0
        ? $"{name}: örnek yok"
        : $"{name}: n={_samples.Count} min={Percentile(0):F2} p50={Percentile(50):F2} " +
          $"p95={Percentile(95):F2} max={Percentile(100):F2} {unit}";
}
