using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Messaging.Desktop.Agent.Model;
using Evritra.Messaging.Desktop.Agent.Services;
using Xunit;

namespace Evritra.Messaging.Desktop.Agent.Tests
{
    /// <summary>
    /// A desktop message waits in the queue until the message window (not here: WPF) pulls it and sets the user's
    /// choice; the offers (SLRecs) messages wait in their own queue.
    /// </summary>
    public class MessageManagerTests
    {
        private static readonly Guid OfferId = Guid.NewGuid();

        static MessageManagerTests()
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SLRecsSettings.json"), "{\"SLRecsOnePageNoVantageMsgId\":\"" + OfferId + "\"}");
        }

        [Fact]
        public void DesktopMessageWaitsForTheWindowsChoice()
        {
            var message = new DesktopMessage { Id = Guid.NewGuid(), Title = "Update ready" };
            var shown = MessageManager.GetInstance().DisplayMessageAsync(message, CancellationToken.None, Constants.MessageDisplayView.WindowType);
            SpinWait.SpinUntil(() => MessageManager.GetInstance().GetNextMessage() == message, 5000);
            Assert.Same(message, MessageManager.GetInstance().GetNextMessage());
            Assert.False(shown.IsCompleted);

            MessageManager.GetInstance().SetResult(message.Id, new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.DisplayedAndClicked });
            Assert.True(shown.Wait(5000));
            Assert.Equal(DesktopDisplayResult.DisplayedAndClicked, shown.Result.DesktopDisplayResult);
            Assert.Null(MessageManager.GetInstance().GetNextMessage());
        }

        [Fact]
        public void OfferResultReleasesTheOfferWaiting()
        {
            var offer = new SLRecsMessage { Id = OfferId };
            var shown = MessageManager.GetInstance().DisplaySLRecsMessageAsync(offer, CancellationToken.None);
            SpinWait.SpinUntil(() => MessageManager.GetInstance().GetSLRecsNextMessage() == offer, 5000);

            MessageManager.GetInstance().SetResult(OfferId, new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.DisplayedAndDismissed });
            Assert.True(shown.Wait(5000));
            Assert.Equal(DesktopDisplayResult.DisplayedAndDismissed, shown.Result.DesktopDisplayResult);
        }

        [Fact]
        public void CancelledOfferStopsWaitingForItsResult()
        {
            using (var cancel = new CancellationTokenSource())
            {
                var shown = MessageManager.GetInstance().DisplaySLRecsMessageAsync(new SLRecsMessage { Id = Guid.NewGuid() }, cancel.Token);
                cancel.Cancel();
                Assert.True(shown.Wait(5000));
            }
        }
    }
}
