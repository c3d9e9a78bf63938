namespace SensorEvaluation.Filters
{
	/// <summary>
	/// INterface class of filter
	/// </summary>
  public interface IFilter
  {
    /// <summary>
	/// filter name
    /// </summary>
	string FilterName
      {
          // PluginFilterAdaptor binds every member of this interface by its CLR name, so a member
          // its setMethod does not handle makes every plugin fail.
          get;
      }

      /// <summary>
	/// Applying a new data value for the filter.
      /// </summary>
      /// <param name="newData">The new data.</param>
      /// <param name="timestamp">The timestamp tag.</param>
	  bool Apply(ref double newData, ulong timestamp);

    /// <summary>
	/// Rest Filter parameters.
    /// </summary>
      void Reset();

      /// <summary>
	/// Fetch filter params
      /// </summary>
      IFilterParam[] Params();
  }
}
