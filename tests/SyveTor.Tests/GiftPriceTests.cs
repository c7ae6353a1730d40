/*
 * Checks how the gift price follows the discount type: a percent takes its share off the full
 * price, an amount subtracts a sum, and a fixed price replaces it.
 */
using Resto.Front.Api.SyveTor.Data;
using Resto.Front.Api.SyveTor.Properties;
using Xunit;

namespace Resto.Front.Api.SyveTor.Tests
{
    public class GiftPriceTests
    {
        [Fact]
        public void GiftPriceFollowsTheDiscountType()
        {
            // Set first because the 100 % case returns this configured price rather than zero.
            Settings.Default.GiftPrice = 7;

            Assert.Equal(400m, Utils.CalculateGiftPrice(new Discount { Type = Discount.TypeEnum.percent, Value = 20 }, 500));
            Assert.Equal(7m, Utils.CalculateGiftPrice(new Discount { Type = Discount.TypeEnum.percent, Value = 100 }, 500));
            // 500 less the 150 amount gives 350.
            Assert.Equal(350m, Utils.CalculateGiftPrice(new Discount { Type = Discount.TypeEnum.amount, Value = 150 }, 500));
            Assert.Equal(99m, Utils.CalculateGiftPrice(new Discount { Type = Discount.TypeEnum.fixedPrice, Value = 99 }, 500));
        }
    }
}
