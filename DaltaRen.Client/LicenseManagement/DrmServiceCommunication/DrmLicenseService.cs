/*
 * Wraps each synchronous license-service operation in a task so callers can await it, and turns
 * failures into result objects carrying a code and a German message instead of letting the proxy's
 * exceptions escape. Each operation asks CreateLicenseServiceProxy for a proxy, invokes one
 * service method, and on error builds a fallback response, using BuildExceptionMessage for
 * unexpected exceptions. Only the anonymous license check and the status synchronization take a
 * cancellation token and tell timeouts and communication errors apart; the other calls map every
 * exception to one fixed code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using DaltaRen.Shared.Infrastructure.Extensions;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace DaltaRen.Client.LicenseManagement.DrmServiceCommunication
{
    /// <summary>
    /// MEF exports a single shared instance per container for IDrmLicenseService; its only state is
    /// the injected creator, so concurrent calls share nothing else here.
    /// </summary>
    [Export(typeof (IDrmLicenseService))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class DrmLicenseService : IDrmLicenseService
    {
        private readonly ILicenseServiceCreator _creator;

        [ImportingConstructor]
        public DrmLicenseService(ILicenseServiceCreator creator)
        {
            _creator = creator;
        }


        /// <summary>
        /// Returns the service's verdict, or a result coded Timeout, CommunicationError, Failed or
        /// ClientUserAborted; callers must inspect ResultCode, since exceptions from the proxy call
        /// come back as results.
        /// </summary>
        public async Task<OperationResult> CheckAnonymousLicenseAsync(ClientLicenseInfo clientLicenseInfo, CancellationToken cancellationToken)
        {
            try
            {
                // The blocking proxy call runs inside a task started with Task.Factory.StartNew;
                // ConfigureAwait(false) keeps the continuation off any captured synchronization
                // context.
                return await Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            return CreateLicenseServiceProxy().CheckAnonymousLicense2(clientLicenseInfo);
                        }
                        catch (TimeoutException)
                        {
                            // TimeoutException is caught ahead of the general handler, so it maps
                            // to Timeout rather than Failed.
                            return new OperationResult
                            {
                                ResultCode = (int) TaskResult.Timeout,
                                ResultMessage = "Bei der Überprüfung der Lizenz trat ein Timeout auf."
                            };
                        }
                        catch (CommunicationException)
                        {
                            // CommunicationException also covers its subclasses, so an unreachable
                            // endpoint or a service fault ends here as CommunicationError; the
                            // exception's own text is dropped.
                            return new OperationResult
                            {
                                ResultCode = (int) TaskResult.CommunicationError,
                                ResultMessage = "Bei der Überprüfung der Lizenz trat ein Fehler beim Zugriff auf den Lizenz Service auf."
                            };
                        }
                        catch (Exception ex)
                        {
                            // Any other exception becomes Failed with the message built by
                            // BuildExceptionMessage.
                            var msg = BuildExceptionMessage(ex);
                            return new OperationResult
                            {
                                ResultCode = (int) TaskResult.Failed,
                                ResultMessage = msg
                            };
                        }
                    }
                ).WithCancellation(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when awaiting through WithCancellation throws
                // OperationCanceledException; the token is not passed to StartNew, so nothing on
                // this path stops the proxy call already running.
                return new OperationResult
                {
                    ResultCode = (int) TaskResult.ClientUserAborted,
                    ResultMessage = "Der Thread zur Überprüfung des Lizenzstatus wurde angewiesen zu beenden."
                };
            }
        }

        /// <summary>
        /// Takes no cancellation token and catches every exception, so the task completes with
        /// either the service response or a fallback.
        /// </summary>
        public Task<GetLicenseArticleCatalogueResponse> GetLicenseArticlesAsync(GetLicenseArticleCatalogueRequest request)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    return CreateLicenseServiceProxy().GetLicenseArticleCatalogue2(request);
                }
                catch (Exception ex)
                {
                    var msg = BuildExceptionMessage(ex);

                    // The fallback carries an empty Data list, not null, plus the fixed code 50001
                    // and the exception text.
                    return new GetLicenseArticleCatalogueResponse
                    {
                        Data = new List<LicenseArticleEntry>(),
                        ResultCode = 50001,
                        ResultMessage = msg
                    };
                }
            });
        }

        public Task<GetBlockedLicensesResponse> GetLicenseBlacklistAsync(GetBlockedLicensesRequest request)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    return CreateLicenseServiceProxy().GetBlockedLicenses(request);
                }
                catch (Exception ex)
                {
                    var msg = BuildExceptionMessage(ex);

                    // Same fallback shape as the catalogue call, with code 70001 and an empty
                    // blocked-license list.
                    return new GetBlockedLicensesResponse
                    {
                        Data = new List<BlockedLicenseInfo>(),
                        ResultCode = 70001,
                        ResultMessage = msg
                    };
                }
            });
        }

        public Task<GetLicenseStatusDescriptionResponse> GetLicenseStatusDescriptionAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    return CreateLicenseServiceProxy().GetLicenseStatusDescription();
                }
                catch (Exception ex)
                {
                    var msg = BuildExceptionMessage(ex);

                    // Fallback with code 60001 and an empty status list.
                    return new GetLicenseStatusDescriptionResponse
                    {
                        Data = new List<LicenseStatusEntry>(),
                        ResultCode = 60001,
                        ResultMessage = msg
                    };
                }
            });
        }

        public Task<GetLicenseStatusResponse> GetLicenseStatusAsync(GetLicenseStatusRequest request)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    return CreateLicenseServiceProxy().GetLicenseStatus(request);
                }
                catch (Exception ex)
                {
                    var msg = BuildExceptionMessage(ex);

                    // This fallback also uses 60001; this response type exposes Results, which
                    // gets an empty array.
                    return new GetLicenseStatusResponse()
                    {
                        ResultCode = 60001,
                        ResultMessage = msg,
                        Results = Array.Empty<GetLicenseStatusResult>(),
                    };
                }
            });
        }

        /// <summary>
        /// Sends all transitions in a single request; every failure response except the
        /// cancellation one carries an empty Results list.
        /// </summary>
        public async Task<SynchronizeLicenseStatusResponse> SynchronizeLicenseStatusAsync(IEnumerable<LicenseStatusTransition> licenseStatusTransition, CancellationToken cancellationToken)
        {
            try
            {
                return await Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The transitions are passed through as given; the sequence is not
                        // materialized here.
                        var request = new SynchronizeLicenseStatusRequest
                        {
                            LicenseStatusTransitions =
                                licenseStatusTransition
                        };
                        return CreateLicenseServiceProxy().SynchronizeLicenseStatus(request);
                    }
                    catch (TimeoutException)
                    {
                        return new SynchronizeLicenseStatusResponse
                        {
                            Results = new List<SynchronizeLicenseStatusResult>(),
                            ResultCode = (int) TaskResult.Timeout,
                            ResultMessage = "Bei der Datenübertragung trat ein Timeout auf."
                        };
                    }
                    catch (CommunicationException ex)
                    {
                        // Unlike the anonymous check, this message appends the
                        // CommunicationException's own text.
                        return new SynchronizeLicenseStatusResponse
                        {
                            Results = new List<SynchronizeLicenseStatusResult>(),
                            ResultCode = (int) TaskResult.CommunicationError,
                            ResultMessage = $"Bei der Datenübertragung trat ein Fehler beim Zugriff auf den DRM-Service auf. {ex.Message}"
                        };
                    }
                    catch (Exception ex)
                    {
                        // Any other exception gets code 40001.
                        return new SynchronizeLicenseStatusResponse
                        {
                            Results = new List<SynchronizeLicenseStatusResult>(),
                            ResultCode = 40001,
                            ResultMessage = BuildExceptionMessage(ex)
                        };
                    }
                }).WithCancellation(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Results is not set on this path, unlike the failure responses built inside the
                // task.
                return new SynchronizeLicenseStatusResponse
                {
                    ResultCode = (int) TaskResult.ClientUserAborted,
                    ResultMessage = "Der Thread zur Überprüfung des Lizenzstatus wurde angewiesen zu beenden."
                };
            }
        }

        /// <summary>
        /// Runs once per operation, so every service call asks the creator for a proxy, which this
        /// class neither caches nor stores; being protected virtual, it lets a subclass supply a
        /// different proxy.
        /// </summary>
        protected virtual ILicenseService CreateLicenseServiceProxy()
        {
            return _creator.CreateLicenseService();
        }

        /// <summary>
        /// Includes only the outermost exception and its direct inner exception; deeper ones are
        /// left out. Example: message A wrapping inner message B gives the prefix, then A, then ".
        /// Innere Ausnahme: B".
        /// </summary>
        private string BuildExceptionMessage(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return "Es ist ein unerwarteter Fehler aufgetreten: " + ex.Message;
            }
            else
            {
                return "Es ist ein unerwarteter Fehler aufgetreten: " + ex.Message + ". Innere Ausnahme: " + ex.InnerException.Message;
            }
        }
    }
}
