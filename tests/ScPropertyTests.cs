/*
 * Sets every public property of ScProperty to true through reflection. It checks that each raises
 * exactly one PropertyChanged, under its own name, and then reads back true. The assembly
 * attribute turns off parallel test runs for every test class.
 */
using System.Collections.Generic;
using System.Reflection;
using AppContainers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ScPropertyTests
    {
        [Fact]
        public void EachFlagRaisesPropertyChangedUnderItsOwnName()
        {
            ScProperty prop = new ScProperty();
            List<string> raised = new List<string>();
            prop.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            foreach (PropertyInfo flag in typeof(ScProperty).GetProperties())
            {
                // The list is cleared per property, so each assertion sees only that property's
                // events.
                raised.Clear();
                flag.SetValue(prop, true);
                Assert.Equal(new[] { flag.Name }, raised);
                Assert.True((bool)flag.GetValue(prop));
            }
        }
    }
}
