namespace Dalnono.Infrastructure.Database;

public sealed class DuckDbOptions
{
    public int Threads { get; set; } = 4;
    public string MemoryLimit { get; set; } = "1GB";
    public int WalAutoCheckpoint { get; set; } = 100;
}
