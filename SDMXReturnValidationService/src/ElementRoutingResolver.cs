using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Microsoft.Extensions.Configuration;
using WebiDEAL.Models;

namespace SDMXReturnValidationService
{
    /// <summary>
    /// Centralizes DMID → ElementId routing decisions for formula execution
    /// and provides one shared master-lookup cache.
    /// </summary>
    public class ElementRoutingResolver
    {
        private readonly IConfiguration _config;
        private readonly ILogger _logger;
        private readonly int _providerId;
        private readonly DimDbResult _dimDbResult;

        /// <summary>
        /// Lazy-constructed DimProducerReturn: only built when a routing call needs it.
        /// </summary>
        private DimProducerReturn? _dimProducer;

        /// <summary>
        /// Shared cache keyed by DMID. Single source of truth — every resolver
        /// method reads and writes the same dictionary.
        /// </summary>
        private readonly Dictionary<string, DimensionDetail?> _masterCache
            = new Dictionary<string, DimensionDetail?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// dimDbResult must not be null. IsTypeDimByElementId dereferences it without a check.
        /// </summary>
        public ElementRoutingResolver(DimDbResult dimDbResult, IConfiguration config, ILogger logger, int providerId)
        {
            this._dimDbResult = dimDbResult;
            this._config      = config;
            this._logger      = logger;
            this._providerId  = providerId;
        }

        private DimProducerReturn DimProducer => _dimProducer ??= new DimProducerReturn(_config, _logger);

        /// <summary>
        /// Pre-populates the master cache for a batch of DIM IDs in a single
        /// SQL round-trip. Safe to call multiple times across iterations.
        /// </summary>
        public void WarmCache(IEnumerable<string> dimIds)
        {
            // With no configuration there is no database to ask, so nothing is cached.
            if (_config == null) return;
            var missing = dimIds.Where(d => !string.IsNullOrWhiteSpace(d))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Where(d => !_masterCache.ContainsKey(d))
                                .ToList();
            if (missing.Count == 0) return;

            var sw = Stopwatch.StartNew();
            try
            {
                var masters = DimProducer.GetMasterDataForDimIds(missing, _providerId);
                foreach (var master in masters)
                {
                    if (master != null && !string.IsNullOrWhiteSpace(master.DimId))
                        _masterCache[master.DimId] = master;
                }
                // Cache nulls for dims that the DB doesn't know about, so the
                // per-dim path doesn't re-issue a single-DMID query later.
                foreach (var d in missing)
                {
                    if (!_masterCache.ContainsKey(d))
                        _masterCache[d] = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[Resolver] Batch warm-up failed for {Count} dims; falling back to per-dim lookups.", missing.Count);
            }
            finally
            {
                sw.Stop();
                _logger.Information("[TIMER] ElementRoutingResolver.WarmCache elapsed = {ElapsedMs} ms. Dims={Count}",
                    sw.ElapsedMilliseconds, missing.Count);
            }
        }

        /// <summary>
        /// Returns the master-table record for a single DMID, or null when not
        /// found. Hits the shared cache first; on miss, performs one query and
        /// caches the result (including null, so repeated misses don't DB).
        ///
        /// NOTE: prefer <see cref="WarmCache"/> at the start of any tight loop
        /// to avoid the per-miss SQL round-trip.
        /// </summary>
        public DimensionDetail? GetMasterRecord(string dimId)
        {
            // Null is returned without caching for blank ids or missing configuration.
            if (string.IsNullOrWhiteSpace(dimId) || _config == null)
                return null;

            if (_masterCache.TryGetValue(dimId, out var cached))
                return cached;

            DimensionDetail? result = null;
            try
            {
                // If the master table holds several rows for this DMID, only the first one
                // returned is kept.
                result = DimProducer.GetMasterDataForDimIds(new List<string> { dimId }, _providerId).FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[Resolver] Failed to resolve master data for DMID={DMID}.", dimId);
                return null;
            }

            // Null results are cached too, so a DMID the table does not know costs at most one
            // query; a failed query is not cached and is tried again. Keys ignore case.
            _masterCache[dimId] = result;
            return result;
        }

        /// <summary>
        /// Resolves the EBR ElementId for a given DMID (looks up through master
        /// table on cache miss). Returns empty string if not resolvable.
        /// </summary>
        public string ResolveElementId(string dimId)
        {
            var master = GetMasterRecord(dimId);
            return master?.ElementId?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Returns true when the DMID should be routed through the TypeDim flow.
        ///
        /// Two-tier detection:
        /// 1. Fast path: DMID already appears in DimDbResult.TypeDims — participated
        ///    in a TypeDim query during init.
        /// 2. Fallback: resolve ElementId via the shared master cache and check
        ///    TypeDimElementIds config. Needed when expression matching fails due
        ///    to type-dim column aliasing (e.g. ENERGY_CONSUMPTION vs
        ///    NON_ENERGY_CONSUMPTION both matching ENE000_accessible).
        /// </summary>
        public bool IsTypeDimByElementId(string dimId)
        {
            if (string.IsNullOrWhiteSpace(dimId))
                return false;

            // TypeDims uses the default ordinal comparer, so this fast path is case-sensitive,
            // unlike the master cache and TypeDimElementIds.
            if (_dimDbResult.TypeDims.ContainsKey(dimId))
                return true;

            // With no configured element ids, the master table is never consulted, so no database
            // query happens here.
            if (_dimDbResult.TypeDimElementIds == null || _dimDbResult.TypeDimElementIds.Count == 0)
            {
                _logger.Debug("[Resolver][Route] TypeDimElementIds not loaded. Cannot resolve DMID={DMID} via config.", dimId);
                return false;
            }

            var masterRecord = GetMasterRecord(dimId);
            if (masterRecord == null)
            {
                _logger.Debug("[Resolver][Route] No master record found for DMID={DMID}.", dimId);
                return false;
            }

            var elementId = masterRecord.ElementId?.Trim() ?? string.Empty;
            // The element id is trimmed and matched ignoring case. A blank element id is never a
            // type dimension.
            var isTypeDim = !string.IsNullOrWhiteSpace(elementId) && _dimDbResult.TypeDimElementIds.Contains(elementId);
            _logger.Debug("[Resolver][Route] DMID={DMID} ElementId={ElementId} InTypeDimElements={IsTypeDim}", dimId, elementId, isTypeDim);
            return isTypeDim;
        }

        /// <summary>
        /// Returns true if every other DMID referenced in the expression shares
        /// the same EBR ElementId as the target DMID — i.e. this is a self-element
        /// formula (same element, different rows/dims only).
        /// Uses the shared master cache.
        /// </summary>
        public bool IsSameElementAsTarget(string targetDim, string expression)
        {
            if (string.IsNullOrWhiteSpace(targetDim) || string.IsNullOrWhiteSpace(expression))
                return false;

            // An unresolvable target returns false before the expression is scanned, so no lookups
            // are made for the other dims.
            var targetElement = ResolveElementId(targetDim);
            if (string.IsNullOrWhiteSpace(targetElement))
            {
                _logger.Debug("[Resolver][Route] Could not resolve ElementId for TargetDim={TargetDim}. Assuming different elements.", targetDim);
                return false;
            }

            // Matches whole words of DMI followed by digits, ignoring case. In "DMI12 + dmi7 -
            // XDMI3 + DMI4_a" it finds DMI12 and dmi7 only. XDMI3 and DMI4_a have word characters
            // on the adjoining side.
            var referencedDims = Regex.Matches(expression, @"\bDMI\d+\b", RegexOptions.IgnoreCase)
                .Cast<Match>()
                .Select(m => m.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(d => !string.Equals(d, targetDim, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (referencedDims.Count == 0)
                return false; // No other DMIDs referenced - not a same-element formula

            foreach (var refDim in referencedDims)
            {
                // Each uncached reference can cost one query. Calling WarmCache with
                // ExtractAllDimIds first avoids that. The first reference whose element is unknown
                // or different ends the loop.
                var refElement = ResolveElementId(refDim);
                if (string.IsNullOrWhiteSpace(refElement) ||
                    !string.Equals(refElement, targetElement, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Debug("[Resolver][Route] DMID={DimId} ElementId={ElementId} differs from Target ElementId={TargetElement}. Not same-element.",
                        refDim, refElement, targetElement);
                    return false;
                }
            }

            _logger.Debug("[Resolver][Route] All dims share ElementId={ElementId} with TargetDim={TargetDim}. Treating as same-element formula.",
                targetElement, targetDim);
            return true;
        }

        /// <summary>
        /// Extracts every DMID referenced across a collection of expressions.
        /// Utility kept here so callers can warm the cache before a per-row loop
        /// without re-implementing the same regex.
        /// </summary>
        public static List<string> ExtractAllDimIds(IEnumerable<string> expressions)
        {
            // A null collection throws. Ids come back in order of first appearance. Duplicates
            // differing only in case keep the first spelling.
            return expressions
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .SelectMany(e => Regex.Matches(e, @"\bDMI\d+\b", RegexOptions.IgnoreCase)
                                       .Cast<Match>()
                                       .Select(m => m.Value))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
