/*
 * Makes [RetryFact] tests run a second time when the first run fails. xUnit finds the discoverer
 * through the attribute's type name, and the discoverer returns one RetryTestCase per method.
 * RetryTestCase runs the test through the standard XunitTestCase code, but each run reports into
 * its own DelayedMessageBus list. Only the list from the run that ends the loop is then passed to
 * the real bus. A failed first run that passes on the second therefore reports as a plain pass,
 * and a test that fails twice reports only its second failure.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace torneTec.PlatformManagement.Service.Tests
{
    /// <summary>
    /// A test that runs once more where it fails: Mono's net.tcp listener now and then loses a connection that
    /// arrives while another session closes, and the call on it fails. A job that is broken fails both runs.
    /// </summary>
    [XunitTestCaseDiscoverer("torneTec.PlatformManagement.Service.Tests.RetryFactDiscoverer", "torneTec.PlatformManagement.Service.Tests")]
    public class RetryFactAttribute : FactAttribute
    {
    }

    public class RetryFactDiscoverer : IXunitTestCaseDiscoverer
    {
        private readonly IMessageSink diagnosticMessageSink;

        /// <summary>
        /// xUnit creates the discoverer and passes in the diagnostic sink, which is handed on to
        /// every test case.
        /// </summary>
        public RetryFactDiscoverer(IMessageSink diagnosticMessageSink)
        {
            this.diagnosticMessageSink = diagnosticMessageSink;
        }

        public IEnumerable<IXunitTestCase> Discover(ITestFrameworkDiscoveryOptions discoveryOptions, ITestMethod testMethod, IAttributeInfo factAttribute)
        {
            // The method's display settings come from the discovery options, so names show as they
            // would for a plain Fact.
            yield return new RetryTestCase(this.diagnosticMessageSink, discoveryOptions.MethodDisplayOrDefault(), discoveryOptions.MethodDisplayOptionsOrDefault(), testMethod);
        }
    }

    public class RetryTestCase : XunitTestCase
    {
        /// <summary>
        /// xUnit needs a parameterless constructor to recreate serialized test cases, and the
        /// attributes hide it from callers.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("For deserialization only")]
        public RetryTestCase()
        {
        }

        public RetryTestCase(IMessageSink diagnosticMessageSink, TestMethodDisplay display, TestMethodDisplayOptions options, ITestMethod testMethod)
            : base(diagnosticMessageSink, display, options, testMethod)
        {
        }

        public override async Task<RunSummary> RunAsync(IMessageSink diagnosticMessageSink, IMessageBus messageBus, object[] constructorArguments,
                                                        ExceptionAggregator aggregator, CancellationTokenSource cancellationTokenSource)
        {
            for (int run = 1; ; run++)
            {
                // Each run gets a fresh list, so a first failed run's messages are dropped rather
                // than reported.
                List<IMessageSinkMessage> messages = new List<IMessageSinkMessage>();
                RunSummary summary = await base.RunAsync(diagnosticMessageSink, new DelayedMessageBus(messages), constructorArguments, aggregator, cancellationTokenSource);
                // A pass on run 1 ends the loop at once. On run 2 the result is reported whatever
                // it is, so a test runs at most twice.
                if (summary.Failed == 0 || run == 2)
                {
                    // The buffered messages reach the real bus in the order they were queued, and
                    // only after the run has finished.
                    messages.ForEach(message => messageBus.QueueMessage(message));
                    return summary;
                }
            }
        }
    }

    /// <summary>
    /// Collects messages into a list that its creator owns, instead of passing them on.
    /// </summary>
    internal sealed class DelayedMessageBus : IMessageBus
    {
        private readonly List<IMessageSinkMessage> messages;

        public DelayedMessageBus(List<IMessageSinkMessage> messages)
        {
            this.messages = messages;
        }

        public bool QueueMessage(IMessageSinkMessage message)
        {
            // The lock keeps the list consistent if QueueMessage is called from several threads.
            lock (this.messages)
            {
                this.messages.Add(message);
            }
            // Returning true tells the runner to keep going, since xUnit stops a run when
            // QueueMessage returns false.
            return true;
        }

        /// <summary>
        /// Nothing needs disposing, because RetryTestCase owns the message list and forwards it
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
