using System;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// A <see cref="VariableDependency"/> object defines the
	/// dependency between a <see cref="TimeBasedVariable"/> and
	/// an <see cref="Expression"/>. The constraints created
	/// during the late time period model creation process are
	/// equal to the value of the default <see cref="Expression"/>
	/// plus the dependency calculated by using the
	/// <see cref="VariableDependency"/> multiplied by the
	/// value of a <see cref="IVariable"/> object in the
	/// <see cref="TimeBasedVariable"/>.</summary>
	/// 
	/// <example> The following XML node describes a <see cref="VariableDependency"/> for an
	/// <see cref="Expression"/> that includes a <see cref="TimeBasedVariable"/> object.
	/// <code>
	/// Sample XML : 
	/// &lt;Fill&gt;
	/// &lt;ExpressionReference&gt;prod&lt;/ExpressionReference&gt;
	/// &lt;Effect&gt;
	///	&lt;ConstantRate&gt;-1&lt;/ConstantRate&gt;
	/// &lt;DependsOn&gt;
	/// &lt;VariableReference&gt;tbVariable&lt;/VariableReference&gt;
	/// &lt;/DependsOn&gt;
	/// &lt;/Effect&gt;
	/// &lt;/Fill&gt;
	/// </code>
	///
	/// The above XML code creates an object hierarchy that one could create via the following sample C#.NET code:
	/// <code>
	/// ArrayList al = new ArrayList();
	/// al.Add(new ItemFlow(-1, expAgg));
	/// VariableDependency var = new VariableDependency(-1, tb);
	/// Expression exp = new Expression(expAgg, al, 0);
	/// </code>
	/// </example>
	/// <remarks>An instance of <see cref="TimeBasedVariable"/>
	/// must be created before an instance of
	/// <see cref="VariableDependency"/> is created.</remarks>
	public class VariableDependency
	{
		/// <summary>
		/// Stored as given with no range check; negative rates such as -1 are accepted.
		/// </summary>
		private double rate;
		/// <summary>
		/// Held by reference, so the TimeBasedVariable's enumeration cursors are shared with every
		/// other holder of it.
		/// </summary>
		private TimeBasedVariable variable;

		/// <summary>
		/// This property represents the rate of the dependency of
		/// the <see cref="Expression"/> on a <see cref="TimeBasedVariable"/>.
		/// </summary>
		public double Rate { get { return rate; } }

		/// <summary>
		/// This property represents the <see cref="TimeBasedVariable"/> that the
		/// <see cref="Expression"/> is dependent on.
		/// </summary>
		public TimeBasedVariable Variable { get { return variable; } }

		/// <summary>
		/// This constructor takes variable rate and <see cref="TimeBasedVariable"/> instance as parameters.
		/// </summary>
		/// <param name="rate">A Double that identifies rate of dependency.</param>
		/// <param name="variable"><see cref="TimeBasedVariable"/> that generates quantity to satisfy rate.</param>
		public VariableDependency(double rate, TimeBasedVariable variable)
		{
			// Neither argument is validated; a null variable is stored as is.
			this.rate = rate;
			this.variable = variable;
		}
	}
}
