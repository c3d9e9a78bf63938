using System;
using System.Reflection;
using SensorEvaluation.Filters.reflection;

namespace SensorEvaluation.Filters
{
	/// <summary>
	/// filter param wrapper
	/// </summary>
	class PluginFilterParamAdaptor : IFilterParam
	{
		/// <summary>
		/// wrapper creation
		/// </summary>
		public static PluginFilterParamAdaptor createNewInstance(object paramCandidate)
		{
			// A null candidate or a boxed value type is refused with null rather than an
			// exception; only objects of a class type can be wrapped.
			if (null == paramCandidate ||
				(false == paramCandidate.GetType().IsClass && false == paramCandidate.GetType().IsInterface))
			{
				return null;
			}

			PluginFilterParamAdaptor adaptor = new PluginFilterParamAdaptor();
			// The interface is looked up by name on the adaptor's own type, so renaming
			// IFilterParam without changing this string makes every wrap throw.
			Type ifAdaptorType = adaptor.GetType().GetInterface("IFilterParam");
			if (null == ifAdaptorType)
			{
				throw new Exception("Failed to create PluginFilterParamAdaptor " +
				                    "because interface IFilterParam was not found.");
			}

			MethodInfo[] ifMethodInfo = ifAdaptorType.GetMethods();
			MethodInfo[] methodInfo = paramCandidate.GetType().GetMethods();
			// Each IFilterParam member needs a method with the same name, return type and
			// parameter types on the candidate. A member that setMethod has no case for also
			// returns false, so adding one to the interface without a case there makes every wrap
			// fail.
			foreach (MethodInfo method in ifMethodInfo)
			{
				// RepresentingScale is optional: without it the scale is 1.0
				if (false == adaptor.setMethod(ReflectionUtils.findMethod(method, methodInfo)) &&
					"RepresentingScale" != method.Name)
				{
					return null;
				}
			}

			// The instance is stored before checkInstance, which also requires it to be non-null.
			adaptor.paramInstance = paramCandidate;
			if (false == adaptor.checkInstance())
			{
				return null;
			}

			return adaptor;
		}

		/// <summary>
		/// Create New Instance of PluginFilterParamAdaptor, used only in this class, no initializer.
		/// </summary>
		private PluginFilterParamAdaptor()
		{

		}

		#region IFilterParam Members

		/// <summary>
		/// retrieve all of the allowed parameters.
		/// </summary>
		public double[] AllowedValues()
		{
			return
				(double[])
					allowedValuesMethod.Invoke(paramInstance, null);
		}

		/// <summary>
		/// check the param boundaries
		/// </summary>
		public bool HasMinMax()
		{
			return
				(bool)
					hasMinMaxMethod.Invoke(paramInstance, null);
		}

		/// <summary>
		/// return max value
		/// </summary>
		public double Max()
		{
			// Max is never below Min: if the plugin reports max 2 and min 5, Max returns 5. Min is
			// invoked twice on that path.
			double max = GetMax();
			if (max < GetMin())
			{
				return GetMin();
			}

			return max;
		}

		/// <summary>
		/// returm min value
		/// </summary>
		public double Min()
		{
			return GetMin();
		}

		/// <summary>
		/// retrtive name
		/// </summary>
		public string Name()
		{
			return
				(string)
					nameMethod.Invoke(paramInstance, null);
		}

		/// <summary>
		/// Get or Set the Param
		/// </summary>
		public double Param
		{
			get
			{
				return
					(double)
						paramMethodGet.Invoke(paramInstance, null);
			}
			set
			{
				// set_Param takes one argument, so the double travels boxed in a one-element
				// array.
				object[] objs = new object[1];
				objs[0] = value;
				paramMethodSet.Invoke(paramInstance, objs);
			}
		}

		/// <summary>
		/// get sizw and represent it
		/// </summary>
		public double RepresentingScale()
		{
			// Without a matched RepresentingScale method the scale is 1.0.
			if (null == representingScaleMethod)
			{
				return 1.0;
			}

			return (double)representingScaleMethod.Invoke(paramInstance, null);
		}

		#endregion

		/// <summary>
		/// set method name
		/// </summary>
		private bool setMethod(MethodInfo candidate)
		{
			if (null == candidate)
			{
				return false;
			}

			// Cases are reflected method names; the Param property shows up as its accessors
			// get_Param and set_Param.
			switch (candidate.Name)
			{
				case "Name":
					nameMethod = candidate;
					return true;
				case "AllowedValues":
					allowedValuesMethod = candidate;
					return true;
				case "get_Param":
					paramMethodGet = candidate;
					return true;
				case "set_Param":
					paramMethodSet = candidate;
					return true;
				case "HasMinMax":
					hasMinMaxMethod = candidate;
					return true;
				case "Min":
					minMethod = candidate;
					return true;
				case "Max":
					maxMethod = candidate;
					return true;
				case "RepresentingScale":
					representingScaleMethod = candidate;
					return true;
			}
			return false;
		}

		/// <summary>
		/// check for successfull 'paramInstance' initialization
		/// </summary>
		private bool checkInstance()
		{
			// representingScaleMethod is left out on purpose because it is optional.
			return
				null != paramInstance &&
				null != allowedValuesMethod &&
				null != hasMinMaxMethod &&
				null != maxMethod &&
				null != minMethod &&
				null != nameMethod &&
				null != paramMethodGet &&
				null != paramMethodSet;
		}

		/// <summary>
		/// return min
		/// </summary>
		private double GetMin()
		{
			return (double) minMethod.Invoke(paramInstance, null);
		}

		private double GetMax()
		{
			return (double)maxMethod.Invoke(paramInstance, null);
		}
		private object paramInstance = null;
		private MethodInfo allowedValuesMethod;

		private MethodInfo hasMinMaxMethod;

		private MethodInfo maxMethod;

		private MethodInfo minMethod;

		private MethodInfo nameMethod;

		private MethodInfo paramMethodGet;

		private MethodInfo paramMethodSet;

		private MethodInfo representingScaleMethod;
	}
}
