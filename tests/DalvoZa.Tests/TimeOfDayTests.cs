extern alias Part002;
using System;
using Part002::DalvoZa.Windows.Data;
using Xunit;

namespace DalvoZa.Tests
{
    public class TimeOfDayTests
    {
        [Fact]
        public void ParsesAndOrders()
        {
            Assert.True(TimeOfDay.Parse("08:00") < TimeOfDay.Parse("16:00"));
        }
    }
}
