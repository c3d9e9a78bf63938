namespace SensorEvaluation.Filters
{
  /// <summary>
  /// Filter Parameter of the class
  /// </summary>
  public interface IFilterParam
  {
	  /// <summary>
	  /// get parameter fle name
	  /// </summary>
	  /// <returns>returns the parameter name</returns>
      string Name();

	  /// <summary>
	  /// return a list of predefine values
	  /// </summary>
	  /// <returns>allowed value list</returns>
      double[] AllowedValues();

	  /// <summary>
	  /// Get the value of the parameter
	  /// </summary>
      double Param { get; set; }

      /// <summary>
      /// When HasMinMax is false, Min and Max carry no meaning; AverageWndListParam returns 0 for
      /// both and offers AllowedValues instead.
      /// </summary>
      bool HasMinMax();
      double Min();
      double Max();

	  /// <summary>
	  /// In case of windows filter, the scale is 1000 miliseconds.
	  /// Represent scale in time.
	  /// </summary>
	  /// <returns>the representing scale</returns>
      double RepresentingScale();
  }
}
