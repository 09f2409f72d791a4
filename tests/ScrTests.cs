/*
 * Tests the smart-card calls. Each test sets the printer's card ATR, or leaves no card, and then
 * checks the SCRData or SCRStatus the SDK returns. SCRData carries fixed-size ATR and APDU buffers
 * with their valid lengths, which Head trims, and a ResponseS field that holds either a reader
 * byte or an error code. Several operations are tested in both of their SDK forms, which report
 * results differently.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelviDex.Tests
{
    public class ScrTests
    {
        /// <summary>
        /// The ATR the printer reports on power-up in these tests.
        /// </summary>
        static readonly byte[] Atr = { 0x3B, 0x02, 0x14, 0x50 };
        /// <summary>
        /// A seven-byte command APDU; its first five bytes alone are also sent as a shorter
        /// exchange.
        /// </summary>
        static readonly byte[] Select = { 0x00, 0xA4, 0x04, 0x00, 0x02, 0x3F, 0x00 };

        /// <summary>
        /// Keeps only the first length bytes of a fixed-size SCRData buffer, the part its length
        /// field marks as valid.
        /// </summary>
        static byte[] Head(byte[] data, uint length) => data.Take((int)length).ToArray();

        [Fact]
        public async Task PowerUpReturnsTheCardsAtr()
        {
            using (Session session = await Session.Connected())
            {
                session.Printer.CardAtr = Atr;
                CyroviaWinPhoneSDK.SCRData reset = await session.Sdk.cScrPowerUp();
                Assert.Equal(Atr, Head(reset.ATR, reset.ATRLen));
                Assert.Equal(0, reset.ResponseS);

                // SPPR210_cScrCtrl fills in the same SCRData object. ResponseS becomes 0x3B, the
                // first ATR byte, and the card ends up powered.
                Assert.Equal(0, await session.Sdk.SPPR210_cScrCtrl(reset));
                Assert.Equal(Atr, Head(reset.ATR, reset.ATRLen));
                Assert.Equal(0x3B, reset.ResponseS);
                Assert.True(session.Printer.CardPowered);

                CyroviaWinPhoneSDK.SCRData powered = await session.Sdk.ScrPowerUp();
                Assert.Equal(Atr, Head(powered.ATR, powered.ATRLen));
                Assert.Equal(0, powered.ResponseS);

                // An ATR longer than the reset answer holds is refused; a reset answer that never
                // comes is a read error.
                session.Printer.CardAtr = new byte[0];
                Assert.Equal(CyroviaCommonImplenment.CYROVIA_ERR_SIZE, (await session.Sdk.ScrPowerUp()).ResponseS);
                session.Printer.Dispose();
                Assert.Equal(CyroviaCommonImplenment.CYROVIA_READ_ERROR, (await session.Sdk.cScrPowerUp()).ResponseS);
            }
        }

        [Fact]
        public async Task ApduExchangeReturnsTheCardsAnswer()
        {
            using (Session session = await Session.Connected())
            {
                await session.Sdk.cScrPowerUp();
                CyroviaWinPhoneSDK.SCRData answer = await session.Sdk.cScrTransmit(Select, (uint)Select.Length);
                // The card's answer to the full APDU is its data followed by two status bytes,
                // while the five-byte exchange returns only the status bytes.
                Assert.Equal(Bytes.Of(0x3F, 0x00, 0x90, 0x00), Head(answer.APDU, answer.APDULen));
                answer = await session.Sdk.ScrExchangeAPDU(Select.Take(5).ToArray(), 5);
                Assert.Equal(Bytes.Of(0x90, 0x00), Head(answer.APDU, answer.APDULen));
                // The exchange frame sent to the printer is 0x1F 0x53 0x15 and the APDU length,
                // here 5, followed by the APDU bytes.
                Assert.True(session.Printer.WaitForBytes(Bytes.Of(0x1F, 0x53, 0x15, 5, 0x00, 0xA4, 0x04, 0x00, 0x02)));
            }
        }

        [Fact]
        public async Task StatusShowsACardThatIsInsertedAndPowered()
        {
            using (Session session = await Session.Connected())
            {
                await session.Sdk.ScrPowerUp();
                // inserted 8, powered 4, and 5 V (voltage code 1) as bit 1.
                Assert.Equal(8 | 4 | 1, (await session.Sdk.cScrStatus()).status);
                CyroviaWinPhoneSDK.SCRStatus status = await session.Sdk.ScrCheckStatus();
                // ScrCheckStatus reports the same powered card as Power_ON.
                Assert.Equal(CyroviaCommonImplenment.Power_ON, status.status);
            }
        }

        [Fact]
        public async Task SlotPowerDownAndModeAnswerFromTheReader()
        {
            using (Session session = await Session.Connected())
            {
                // Both slot selects answer with the slot number they were given.
                Assert.Equal(49, await session.Sdk.SelectCardAsync(49));
                Assert.Equal(50, await session.Sdk.ScrSelectCard(50));
                await session.Sdk.ScrPowerUp();
                // Powering down returns 0x06 and clears the card's powered state.
                Assert.Equal(0x06, await session.Sdk.ScrPowerDown());
                Assert.False(session.Printer.CardPowered);
                Assert.Equal(2, await session.Sdk.ScrOperationMode(2));
                Assert.Equal(2, session.Printer.ScrMode);
            }
        }

        [Fact]
        public async Task WithoutACardStatusAndPowerUpReportIt()
        {
            using (Session session = await Session.Connected())
            {
                // A null ATR means the printer reports no card.
                session.Printer.CardAtr = null;
                // Bit 8, the inserted flag, is clear.
                Assert.Equal(0, (await session.Sdk.cScrStatus()).status & 8);
                // The control call returns -700 when it is given the failed power-up.
                Assert.Equal(-700, await session.Sdk.SPPR210_cScrCtrl(await session.Sdk.cScrPowerUp()));
                Assert.Equal(CyroviaCommonImplenment.CYROVIA_ERR_SIZE, (await session.Sdk.ScrPowerUp()).ResponseS);
                Assert.Equal(CyroviaCommonImplenment.CYROVIA_ERR_SIZE, (await session.Sdk.cScrPowerUp()).ResponseS);
                // Without a card, transmit reports ResponseS 0xFF and ScrCheckStatus reports
                // CYROVIA_NOTREADY.
                Assert.Equal(0xFF, (await session.Sdk.cScrTransmit(Select, (uint)Select.Length)).ResponseS);
                Assert.Equal(CyroviaCommonImplenment.CYROVIA_NOTREADY, (await session.Sdk.ScrCheckStatus()).status);
            }
        }
    }
}
