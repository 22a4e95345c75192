namespace MideVio.Neo.SharedLibrary.Configuration
{
	/// <summary>
	/// Solver settings of a run. TempFilePath must exist; it is emptied before each solve.
	/// </summary>
	public class CplexParameters
	{
		public string TempFilePath { get; set; }
		public bool UseTempFileCompression { get; set; }
		public double MaxMemoryLimit { get; set; }
		public int NumberOfCPUs { get; set; }
		public SolverEmphasis MipEmphasis { get; set; }
		public double IntegralityTolerance { get; set; }
	}
}
