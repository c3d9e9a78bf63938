using SensorEvaluation.Filters;
using Xunit;

namespace SensorEvaluation.Tests
{
    public class FilterRulesTests
    {
        [Fact]
        public void FiltersAverage_GivesTheWindowsAverageWhenTheWindowEnds()
        {
            var filter = new FiltersAverage();
            var value = 10.0;
            Assert.True(filter.Apply(ref value, 1));
            Assert.Equal(10, value);

            value = 20;
            Assert.False(filter.Apply(ref value, 500));
            Assert.Equal(10, value);

            value = 30;
            Assert.True(filter.Apply(ref value, 1001));
            Assert.Equal(25, value);

            filter.Reset();
            value = 7;
            Assert.True(filter.Apply(ref value, 1100));
            Assert.Equal(7, value);
        }

        [Fact]
        public void PluginFilterAdaptor_WrapsAClassShapedLikeIFilter()
        {
            var adaptor = PluginFilterAdaptor.createNewInstance(new ShapedFilter());

            Assert.NotNull(adaptor);
            Assert.Equal("Double", adaptor.FilterName);
            var value = 4.0;
            Assert.True(adaptor.Apply(ref value, 1));
            Assert.Equal(8, value);
            adaptor.Params()[0].Param = 3;
            value = 4;
            adaptor.Apply(ref value, 2);
            Assert.Equal(12, value);
            Assert.Equal("Factor", adaptor.Params()[0].Name());
        }

        [Fact]
        public void PluginFilterAdaptor_RefusesAClassNotShapedLikeIFilter()
        {
            Assert.Null(PluginFilterAdaptor.createNewInstance(new NoResetFilter()));
            Assert.Null(PluginFilterAdaptor.createNewInstance(new OtherApplyFilter()));
        }

        public class ShapedParam
        {
            public double Param { get; set; } = 2;
            public string Name() => "Factor";
            public double[] AllowedValues() => new double[] { 2, 3 };
            public bool HasMinMax() => false;
            public double Min() => 0;
            public double Max() => 0;
            public double RepresentingScale() => 1;
        }

        public class ShapedFilter
        {
            private readonly ShapedParam[] _params = { new ShapedParam() };
            public string FilterName => "Double";
            public bool Apply(ref double newData, ulong timestamp)
            {
                newData *= this._params[0].Param;
                return true;
            }
            public void Reset() { }
            public ShapedParam[] Params() => this._params;
        }

        public class NoResetFilter
        {
            public string FilterName => "NoReset";
            public bool Apply(ref double newData, ulong timestamp) => true;
            public ShapedParam[] Params() => new ShapedParam[0];
        }

        public class OtherApplyFilter
        {
            public string FilterName => "OtherApply";
            public bool Apply(double newData, long timestamp) => true;
            public void Reset() { }
            public ShapedParam[] Params() => new ShapedParam[0];
        }
    }
}
