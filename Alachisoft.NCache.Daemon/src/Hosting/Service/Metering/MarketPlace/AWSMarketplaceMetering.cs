/*
 * Sends one usage record to AWS Marketplace Metering and reports the outcome as a MeterResult
 * instead of letting exceptions escape; only a null request throws. The region is resolved once,
 * at construction, from the SDK's fallback chain. Each call opens a new client, copies the request
 * fields including DryRun, and blocks until the service answers. Throttling and not-entitled
 * errors map to their own outcomes, and every other exception maps to Fatal, so this class never
 * returns Transient or IdempotentDuplicate.
 */
using Alachisoft.NCache.Hosting.Service.Metering.MarketPlace;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using Amazon;
using Amazon.AWSMarketplaceMetering;
using System;

namespace Alachisoft.NCache.Hosting.Service.Metering.MarketPlace
{
    internal class AWSMarketplaceMetering : IMarketplaceMetering
    {
        private readonly RegionEndpoint _region;

        public AWSMarketplaceMetering()
        {
            _region = Amazon.Runtime.FallbackRegionFactory.GetRegionEndpoint();
        }

        public MeterResult MeterUsage(MeterUsageRequest meterUsageRequest)
        {
            if (meterUsageRequest == null)
                throw new ArgumentNullException(nameof(meterUsageRequest));

            try
            {
                // The client is disposed when the try block exits, whether the call succeeds or
                // fails.
                using var client = new AmazonAWSMarketplaceMeteringClient(this._region);

             
                var request = new Amazon.AWSMarketplaceMetering.Model.MeterUsageRequest
                {
                    ProductCode = meterUsageRequest.ProductCode,
                    UsageDimension = meterUsageRequest.Dimension,
                    UsageQuantity = meterUsageRequest.Quantity,
                    Timestamp = meterUsageRequest.TimestampUtc,
                    DryRun = meterUsageRequest.DryRun
                };

              
                // Blocks the calling thread on the async SDK call; exceptions surface here and
                // fall to the catches below.
                var response = client
                    .MeterUsageAsync(request)
                    .GetAwaiter()
                    .GetResult();

                // MeteringRecordId is the identifier AWS returns for the accepted record.
                return new MeterResult
                {
                    IsSuccess = true,
                    MeteringRecordId = response.MeteringRecordId,
                    Status = MeterOutcome.Success,
                    Message = "Successfully reported usage to AWS Marketplace."
                };
            }
            catch (Amazon.AWSMarketplaceMetering.Model.ThrottlingException ex)
            {
               
                return new MeterResult
                {
                    IsSuccess = false,
                    Status = MeterOutcome.Throttling,
                    Message = "Throttling limit exceeded: " + ex.Message
                };
            }
            catch (Amazon.AWSMarketplaceMetering.Model.CustomerNotEntitledException ex)
            {
                
                return new MeterResult
                {
                    IsSuccess = false,
                    Status = MeterOutcome.NotEntitled,
                    Message = "Customer not entitled: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                
                return new MeterResult
                {
                    IsSuccess = false,
                    Status = MeterOutcome.Fatal,
                    Message = "AWS Metering failed: " + ex.Message
                };
            }
        }
    }
}
