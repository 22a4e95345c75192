/*
 * Hands out the optimizer used by callers and keeps one cached CPLEX solver instance. The instance
 * is created on first read, after the license values are registered. It is reused until it is
 * cleared through the setter.
 */
using System;
using ILOG.CPLEX;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Exceptions;

namespace MideVio.Neo.Optimization.Bridge
{
	public class OptimizerFactory
	{
        private static string ilm_CPLEX_license = "YOUR_CPLEX_LICENSE";
        private static int ilm_CPLEX_license_signature = 0;
        
        private OptimizerFactory()
		{
		}

		public static IOptimizer GetOptimizerInstance()
		{
			//default solver is CPLEX
			return new MideVio.Neo.Optimization.Bridge.Converter.Optimizer();
		}
        
        private static Cplex cplex =null;
        internal static Cplex Cplex
        {
            get
            {
                if (cplex == null)
                {
                    try
                    {
                        Cplex.RegisterLicense(OptimizerFactory.ilm_CPLEX_license, OptimizerFactory.ilm_CPLEX_license_signature);
                        cplex = new Cplex();
                    }
                    catch
                    {
                        // Any failure during license registration or solver construction is
                        // reported as an invalid license or a corrupt solver.
                        OptimizationException.Throw(OptimizationErrorType.InvalidLicenseOrCorruptSolver, "Current license is invalid or solver is corrupted");
                    }
                }
                return cplex;
            }
            set
            {
                // The assigned value is ignored. Any assignment only clears the cache, so the next
                // read registers the license again and builds a new solver.
                cplex = null;
            }
        }
	}
}
