/*
 * Matches methods by shape rather than by declared type, which lets the adaptors bind a plugin
 * object's methods to IFilter or IFilterParam members. findMethod returns the first candidate with
 * the same name, a compatible return type and the same number of pairwise compatible parameters.
 * cmpTypes treats two different class or interface types as compatible when each public method of
 * the expected type has such a match on the candidate, so the check recurses through findMethod.
 */
using System;
using System.Reflection;

namespace SensorEvaluation.Filters.reflection
{
	/// <summary>
	/// Provides helper functions to reflection methed
	/// </summary>
	public class ReflectionUtils
	{
		/// <summary>
		/// finds method
		/// </summary>
		public static MethodInfo findMethod(MethodInfo expectedMethod, MethodInfo[] candidates)
		{
			if (null == expectedMethod ||
				null == candidates ||
				0 == candidates.Length)
			{
				return null;
			}
			// The first match wins, so among same-shaped candidates the array order decides.
			for (int i = 0; i < candidates.Length; ++i)
			{
				if (cmpMethods(expectedMethod, candidates[i]))
				{
					return candidates[i];
				}
			}

			return null;
		}

		/// <summary>
		/// compare between two method info instance
		/// </summary>
		private static bool cmpMethods(MethodInfo expected, MethodInfo candidate)
		{
			if (null == expected ||
				null == candidate ||
				null == expected.ReturnParameter ||
				null == candidate.ReturnParameter)
			{
				return false;
			}
			if (expected.Name != candidate.Name ||
				false == cmpTypes(expected.ReturnParameter.ParameterType, candidate.ReturnParameter.ParameterType))
			{
				return false;
			}

			ParameterInfo[] expectedParams = expected.GetParameters();
			ParameterInfo[] candidateParams = candidate.GetParameters();
			if (expectedParams.Length != candidateParams.Length)
			{
				return false;
			}

			for (int i = 0; i < expectedParams.Length; ++i)
			{
				if (false == cmpTypes(expectedParams[i].ParameterType, candidateParams[i].ParameterType))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// compare two instance type if there are compatible
		/// </summary>
		private static bool cmpTypes(Type expected, Type candidate)
		{
			// Equal types match at once; this is the only path by which a value type such as
			// double or bool can match.
			if (expected == candidate)
			{
				return true;
			}
			if (false == expected.IsClass && false == expected.IsInterface ||
				false == candidate.IsClass && false == candidate.IsInterface)
			{
				return false;
			}
			else
			{
				MethodInfo[] expectedMethods = expected.GetMethods();
				MethodInfo[] candidateMethods = candidate.GetMethods();
				for (int i = 0; i < expectedMethods.Length; ++i)
				{
					if (null == findMethod(expectedMethods[i], candidateMethods))
					{
						return false;
					}
				}
				return true;
			}
		}
	}
}
