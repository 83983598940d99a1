/*
 * Checks that a binary formatter whose binder allows only Order and LineItem writes a graph
 * holding a Customer but refuses to read it back, whether Customer is a field's object or only the
 * type argument of a List, and that the error names Customer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using Xunit;

namespace Alachisoft.NCache.Tests.Serialization
{
    public class TypeAllowlistBinderTests
    {
        public static IEnumerable<object[]> GraphsWithAnUnlistedCustomer()
        {
            // As a field's class, and hidden as the argument of an allowed generic collection.
            yield return new object[] { new Order { Buyer = new Customer() } };
            yield return new object[] { new Order { Extra = new List<LineItem>(), Tag = new List<Customer>() } };
        }

        [Theory]
        [MemberData(nameof(GraphsWithAnUnlistedCustomer))]
        public void RefusesTypeNotOnItsList(Order graph)
        {
            // Serializing goes through the same formatter and must not throw, so the binder is
            // expected to act only when the bytes are read back.
            var formatter = new BinaryFormatter { Binder = TypeAllowlistBinder.For(typeof(Order), typeof(LineItem)) };
            var bytes = formatter.SerializeToBytes(graph);

            var ex = Assert.Throws<SerializationException>(() => formatter.Deserialize<Order>(bytes));

            Assert.Contains(typeof(Customer).FullName, ex.Message);
        }
    }
}
