using System;
using System.Reflection;
using SensorEvaluation.Filters.reflection;

namespace SensorEvaluation.Filters
{
	/// <summary>
	/// A wrapper for the customized filters
	/// </summary>
	public class PluginFilterAdaptor : IFilter
	{
		/// <summary>
		/// delegation definition for local or remote filter
		/// </summary>
		public delegate PluginFilterAdaptor CreateNewInstanceDelegate();

		/// <summary>
		/// filter instance
		/// </summary>
		private object filterInstance = null;

		/// <summary>
		/// filter param
		/// </summary>
		private object[] instanceParams = null;

		/// <summary>
		/// filter param adapter
		/// </summary>
		private IFilterParam[] adaptorParams = null;

		/// <summary>
		/// a wrapper for the filter case
		/// </summary>
		public static PluginFilterAdaptor createNewInstance(object candidate)
		{
			// Only class instances pass; a boxed struct reports neither IsClass nor IsInterface.
			if (null == candidate ||
				(false == candidate.GetType().IsClass && false == candidate.GetType().IsInterface))
			{
				return null;
			}

			MethodInfo[] candidateMethods = candidate.GetType().GetMethods();
			if (null == candidateMethods || 0 == candidateMethods.Length)
			{
				return null;
			}

			PluginFilterAdaptor adaptor = new PluginFilterAdaptor();
			Type ifAdaptorType = adaptor.GetType().GetInterface("IFilter");
			if (null == ifAdaptorType)
			{
				throw new Exception("Failed to create a new instance of PluginFilterAdaptor " +
				                    "because base interface IFilter was not found.");
			}
			MethodInfo[] methodInfo = ifAdaptorType.GetMethods();
			// Every IFilter method, including the FilterName getter, needs a match among the
			// candidate's public methods, or the candidate is rejected.
			foreach (MethodInfo method in methodInfo)
			{
				if (false == adaptor.setMethod(ReflectionUtils.findMethod(method, candidateMethods)))
				{
					//candidatee method is not compatible with the IFilter methods
					return null;
				}
			}

			//collect info
			adaptor.filterInstance = candidate;

			if (false == adaptor.checkInstance()) return null;

			//get params:
			adaptor.instanceParams = adaptor.InstanceParams();

			//create params adaptor
			adaptor.adaptorParams = adaptor.AdaptorParams(adaptor.instanceParams);

			//return value
			return adaptor;
		}

		/// <summary>
		/// Create a new instance.
		/// </summary>
		public PluginFilterAdaptor createNewInstance()
		{
			if (null == filterInstance)
			{
				return null;
			}

			Type candidateType = filterInstance.GetType();
			// Activator.CreateInstance needs a public parameterless constructor on the plugin type
			// and throws without one.
			PluginFilterAdaptor retVal = createNewInstance(Activator.CreateInstance(candidateType));

			//a shallow copy of the params.
			if (null != retVal && null != adaptorParams && 0 < adaptorParams.Length)
			{
				for (int i = 0; i < adaptorParams.Length; ++i)
				{
					// Relies on the fresh instance reporting at least as many params, and
					// allowed-value arrays at least as long, as this one.
					retVal.adaptorParams[i].Param = adaptorParams[i].Param;
					double[] allowedValues = adaptorParams[i].AllowedValues();
					double[] retVal_allowedValues = retVal.adaptorParams[i].AllowedValues();
					if (null != allowedValues)
					{
						for (int j = 0; j < allowedValues.Length; ++j)
						{
							// Writes go into the array AllowedValues returns, so they persist only
							// where that call hands back the param's stored array.
							retVal_allowedValues[j] = allowedValues[j];
						}
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Get the type of the instance
		/// </summary>
		/// <returns> filter type </returns>
		public Type GetFilterType()
		{
			if (null != filterInstance)
			{
				return filterInstance.GetType();
			}

			return null;
		}

		/// <summary>
		/// Create New Instance of PluginFilterAdaptor, used only in this class, no initializer.
		/// </summary>
		private PluginFilterAdaptor()
		{

		}

		#region IFilter Members
		/// <summary>
		/// load filter name
		/// </summary>
		public string FilterName
		{
			get
			{
				string retVal =
					(string)
						FilterNameGet.Invoke(filterInstance, null);
				// A null or empty plugin name falls back to the plugin's type name.
				if (null == retVal || 0 >= retVal.Length)
				{
					return filterInstance.GetType().Name;
				}
				return retVal;
			}
		}

		/// <summary>
		/// filter the data
		/// </summary>
		public bool Apply(ref double newData, ulong timestamp)
		{
			// Reflection writes by-ref results back into this array, so the filtered value is read
			// from objs[0] after the call. Timestamp is boxed as ulong and must match the plugin's
			// parameter type.
			object[] objs = new object[2];
			objs[0] = newData;
			objs[1] = timestamp;

			bool retVal =
				(bool)
					applyMethod.Invoke(filterInstance, objs);
			newData = (double)objs[0];
			return retVal;
		}

		/// <summary>
		/// reset the params
		/// </summary>
		public void Reset()
		{
			resetMethod.Invoke(filterInstance, null);
		}

		/// <summary>
		/// retrieve the filter params
		/// </summary>
		public IFilterParam[] Params()
		{
			return adaptorParams;
		}

		#endregion

		/// <summary>
		/// filter instance -> filter param. a helper function.
		/// </summary>
		private IFilterParam[] AdaptorParams(object[] instanceParams)
		{
			if (null == instanceParams)
			{
				return null;
			}

			IFilterParam[] retVal = new IFilterParam[instanceParams.Length];

			for (int i = 0; i < instanceParams.Length; ++i)
			{
				if (null == instanceParams[i])
				{
					throw new Exception("Failed to create PluginFilterParamAdaptor " +
					                    "from NULL custom param. CustomFilter: '" +
					                    filterInstance.ToString() +
					                    "'.");
				}

				IFilterParam param = PluginFilterParamAdaptor.createNewInstance(
					instanceParams[i]);
				if (null == param)
				{
					throw new Exception("Failed to create PluginFilterParamAdaptor " +
					                    "from custom param: '" +
					                    instanceParams[i].GetType().ToString() +
					                    "'.  CustomFilter: '" +
					                    filterInstance.ToString() +
					                    "'.");
				}
				retVal[i] = param;
			}

			return retVal;
		}

		/// <summary>
		/// retreive the params of the filter instance
		/// </summary>
		private object[] InstanceParams()
		{
			// Any exception from the plugin's Params is swallowed here.
			try
			{
				return
					(object[])
						paramsMethod.Invoke(filterInstance, null);
			}
			catch (Exception)
			{

			}
			return null;
		}

		/// <summary>
		/// check for successfull 'filterInstance' initialization
		/// </summary>
		private bool checkInstance()
		{
			return
				null != filterInstance &&
				null != FilterNameGet &&
				null != applyMethod &&
				null != resetMethod &&
				null != paramsMethod;
		}

		/// <summary>
		/// set corresbonding method name
		/// </summary>
		private bool setMethod(MethodInfo candidate)
		{
			if (null == candidate)
			{
				return false;
			}

			// These are CLR method names; the FilterName property getter compiles to
			// get_FilterName.
			switch (candidate.Name)
			{
				case "get_FilterName":
					FilterNameGet = candidate;
					return true;
				case "Apply":
					applyMethod = candidate;
					return true;
				case "Reset":
					resetMethod = candidate;
					return true;
				case "Params":
					paramsMethod = candidate;
					return true;
			}
			return false;
		}

		/// <summary>
		/// return method FilterName
		/// </summary>
		private MethodInfo FilterNameGet;

		/// <summary>
		/// return method Apply
		/// </summary>
		private MethodInfo applyMethod;

		/// <summary>
		/// return method Reset
		/// </summary>
		private MethodInfo resetMethod;

		/// <summary>
		/// return method Params
		/// </summary>
		private MethodInfo paramsMethod;
	}
}
