/*
 * Serves the calls a full-data client cache makes on the server. It switches on the dataset
 * sub-type, fills one DatasetResponse from the cache, and returns it as a DATASET packet.
 * Sub-types that only act, REGISTER and TOUCH, reply with an empty response. Every call needs a
 * client that has initialized. That failure, an unknown sub-type, and any other exception go back
 * as an exception response with the request's ids. REGISTER and POLL both identify the client to
 * the cache by its client id.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Events;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// A full-data client cache's calls (<see cref="Common.Protobuf.Command.Type.DATASET"/>): the
    /// reference data types of the cache and the keys it holds of each, registration of the client
    /// for their changes, a poll of the changes, a touch of keys.
    /// </summary>
    internal class DatasetCommand : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                Common.Protobuf.DatasetCommand dataset = command.datasetCommand;
                DatasetResponse response = new DatasetResponse();
                switch (dataset.subType)
                {
                    case Common.Protobuf.DatasetCommand.SubType.GET_REF_DATASETS:
                        RefDatasets refDatasets = nCache.Cache.ClientRefDatasets;
                        // The flag tells the client whether reference datasets are configured;
                        // without them the other fields keep their defaults.
                        response.hasRefDatasets = refDatasets != null;
                        if (refDatasets != null)
                        {
                            response.disableL2FallbackOnMiss = refDatasets.DisableL2FallbackOnMiss;
                            response.resyncPoint = refDatasets.ResyncPoint;
                            // A configuration with no RefDataset entries yields an empty type list
                            // instead of a null reference.
                            foreach (RefDataset refDataset in refDatasets.RefDataset ?? new RefDataset[0])
                                response.refTypes.Add(refDataset.TypeName);
                        }
                        break;
                    case Common.Protobuf.DatasetCommand.SubType.GET_DATASETS_KEYS:
                        // Each pair becomes one DatasetKeys entry holding a type name and the keys
                        // the cache holds of that type; the plain key-value context is used,
                        // without NotifyMutated.
                        foreach (KeyValuePair<string, IList<string>> pair in nCache.Cache.GetDatasetsKeys(KeyValueCommand.NewContext()))
                        {
                            DatasetKeys keys = new DatasetKeys { type = pair.Key };
                            keys.keys.AddRange(pair.Value);
                            response.datasets.Add(keys);
                        }
                        break;
                    case Common.Protobuf.DatasetCommand.SubType.REGISTER:
                        nCache.Cache.RegisterDatasetNotifications(clientManager.ClientID);
                        break;
                    case Common.Protobuf.DatasetCommand.SubType.POLL:
                        // The request's pollId goes to the cache with the client id. The added,
                        // updated and removed keys, and whether this was the first poll, are
                        // copied into the response.
                        PollingResult result = nCache.Cache.PollDatasets(clientManager.ClientID, dataset.pollId);
                        response.addedKeys.AddRange(result.AddedKeys);
                        response.updatedKeys.AddRange(result.UpdatedKeys);
                        response.removedKeys.AddRange(result.RemovedKeys);
                        response.firstPollCall = result.FirstPollCall;
                        break;
                    case Common.Protobuf.DatasetCommand.SubType.TOUCH:
                        // Touches the keys listed in the request; the response carries nothing
                        // back.
                        nCache.Cache.Touch(dataset.keys, KeyValueCommand.NewContext());
                        break;
                    default:
                        // A sub-type without a case fails the call rather than replying with an
                        // empty response.
                        throw new OperationFailedException("Unknown dataset call " + dataset.subType + ".");
                }
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(new ResponseOptions
                {
                    Response = response,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                    ResponseType = Response.Type.DATASET
                }));
            }
            catch (System.Exception e)
            {
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
        }
    }
}
