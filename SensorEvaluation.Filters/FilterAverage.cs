namespace SensorEvaluation.Filters
{
	/// <summary>
	///     Avarage Window average filter - use a fixed size window(represent by Window parameter) to compute the average value over time.
	/// </summary>
	public class FiltersAverage : IFilter
	{
		#region Members

		private IFilterParam[] parameters =
		{
			new AverageWndListParam()
		};

		#endregion

		#region Public Properties

		/// <summary>
		///     definition of the window filter.
		/// </summary>
		public double Window
		{
			get { return parameters[0].Param; }
			set { parameters[0].Param = value; }
		}

		/// <summary>
		///     The new average filter.
		/// </summary>
		private double Average { get; set; }

		/// <summary>
		///     The sum of the data values from the last update untill now .
		/// </summary>
		private double Sum { get; set; }

		/// <summary>
		///     last timetag when the filter was updated.
		/// </summary>
		public double LastTimeStamp { get; set; }

		/// <summary>
		///     The number of marker since last update.
		/// </summary>
		private double Count { get; set; }

		#endregion

		#region IFilter Members

		/// <summary>
		///     The filter name
		/// </summary>
		public string FilterName
		{
			get { return "Average"; }
		}

		/// <summary>
		///     update the filter.
		/// </summary>
		/// <param name="newData">New value or filtered value from the previous method.</param>
		/// <param name="timestamp">timestamp stamp of the new data.</param>
		/// <returns>A boolean value(false or true) represent the status of the filter</returns>
		public bool Apply(ref double newData, ulong timestamp)
		{
			bool update = false;

			// initialize parameter.
			if (LastTimeStamp == 0)
			{
				// A LastTimeStamp of 0 marks an unstarted filter. The first sample is output as is
				// and is not counted in the next window. A sample stamped 0 leaves the filter
				// unstarted.
				Average = newData;
				LastTimeStamp = timestamp;
				update = true;
				Sum = 0;
				Count = 0;
			}
			// end of window
			else if (timestamp - Window >= LastTimeStamp)
			{
				// A window closes once at least Window has passed, in timestamp units. With
				// LastTimeStamp 2000 and Window 1000, a sample at 3000 closes it and is itself
				// averaged in.
				Sum = Sum + newData;
				Count++;
				Average = Sum/Count;
				LastTimeStamp = timestamp;
				Sum = 0;
				Count = 0;
				update = true;
			}
			else
			{
				Sum = Sum + newData;
				Count++;
				update = false;
			}
			// Between window ends the output holds the last average, and false is returned.
			newData = Average;
			return update;
		}


		/// <summary>
		///     Reset the filter settings.
		/// </summary>
		public void Reset()
		{
			// Average is kept; the next Apply overwrites it because LastTimeStamp is 0 again.
			LastTimeStamp = 0;
			Sum = 0;
			Count = 0;
		}

		/// <summary>
		///     Get an array of the filter parameters
		/// </summary>
		public IFilterParam[] Params()
		{
			return parameters;
		}

		#endregion
	}
}
