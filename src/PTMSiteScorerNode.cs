/*
 * Finds one modification of the preceding search node whose delta mass matches a fixed value,
 * scores which target residues carry it in each matching spectrum, and writes the results back as
 * custom peptide data. Work starts when OnAllResultsSent hands the sending node to
 * RescorePTMSites. That method resolves the modification and fragment tolerance, loads the
 * spectrum query items, and starts a task that drains a progress queue. It then passes this node
 * to ThreadManagement, which pulls work through GetNewDataPackage and returns a result for
 * SaveOutput. The fields set in RescorePTMSites, with a cursor over the query items, are the state
 * every package call depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.Utilities;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Reporting;
using IMP.PhosphoRS;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.Exceptions;
using System.Diagnostics;
using log4net;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.Utilities.Extensions;



namespace IMP.PhosphoRS2Node

{
    /// <summary>
    /// Registers the node with the processing framework under a fixed GUID and category. The
    /// constraint allows it only when the preceding node and the workflow match.
    /// </summary>
    [ProcessingNode(
        "22D029C2-6DEB-4AD8-A860-4EAC6E825CAA",
        Category = "PTM Analysis",
        DisplayName = "PhosphoRS 3.1",
        Description = "Optimized high-sensitivity phospho-site localization tool determining individual site probabilities.",
        MainVersion = 0,
        MinorVersion =2
        )]

    [LegalInformation(LicenseType = StandardLicenseTypes.GPL, LegalNotice =
        "Aldane R. et al., J. Proteome Res. 2011, 10, 5354-62\r\n\r\n" +
        "The phosphoRS 3.1 node has been developed, optimized and validated by:\r\n\r\n" +
        "Robin Aldane*, Sam Brevik*, Lee Corwin§, Kim Dorsey§, Pat Ellery*, Jo Fenwick#, Max Garnet#, Ari Holloway#, Noa Ivers*\r\n\r\n" +
        "* Example Cell Institute (ECI), Example City\r\n" +
        "§ Example Laboratory, Example University, Example City\r\n" +
        "# Example Instruments GmbH, Example City\r\n\r\n" +
        "Research in the Protein Chemistry Facility has been financially supported by the Example Cell Institute (ECI), the Institute of Molecular Biotechnology of the Austrian Academy of Science (IMBA) and the Austrian Proteomics Platform (APP) within the Austrian Genome Program GEN‐AU.\r\n")]
       

    [ProcessingNodeConstraints(
        UsageConstraint = UsageConstraint.WhenPreviousNodeAndWorkflowMatch
        )]

    public class PTMSiteScorerNode : ProcessingNode, IPeptideAssignmentsObserver, IResultsObserver, ThreadManagement.IDataConection
    {
        /// <summary>
        /// Stores this node's parameters by their fixed keys. A key that is absent, or a value of
        /// another parameter type, makes the lookup or the cast fail before any field is set past
        /// that point. The returned table registers an independent progress entry under the tag
        /// that later progress messages use.
        /// </summary>
        public override System.Collections.Hashtable SetParameters(IDictionary<String, ProcessingNodeParameter> parameters)
        {
            ArgumentHelper.AssertNotNull(parameters, "parameters");
            FragmentTolerance = (MassToleranceParameter)parameters["FragmentTolerance"];
            UseDefaultTolerance = (BooleanParameter)parameters["UseDefaultTolerance"];
            MaxPTMCount = (IntegerParameter)parameters["MaxPTMCount"];
            MaxIsoformCount = (IntegerParameter)parameters["MaxIsoformCount"];
            ScoreNLPeaksToo = (EnumParameter)parameters["ScoreNLPeaksToo"];
            TreatAsEThcD = (BooleanParameter)parameters["TreatAsEThcD"];
            // The progress entry is created with a 500 ms interval and the value 10000, and is
            // keyed by s_progressInfoTagPTMSiteScoring.
            return new System.Collections.Hashtable() { { s_progressInfoTagPTMSiteScoring, new IndependetProgressInfo(new System.TimeSpan(0, 0, 0, 0, 500), 10000) } }; 
        }
        
        #region Implementation of IResultsObserver
        /// <summary>
        /// Individual result batches are ignored; scoring runs only once every result has arrived.
        /// </summary>
        public void OnResultsSent(object sender, ResultsArguments eventArgs)
        {
        }

        /// <summary>
        /// Called when all results have been read
        /// </summary>
        public void OnAllResultsSent(object sender, EventArgs eventArgs)
        {
            try
            {
                m_log.DebugFormat("({0}-{1}) All results received.", WorkflowID, ProcessingNodeNumber);
                SendProcessingMessage("Starting phosphoRS 3.1 - Aldane R. et al., J. Proteome Res. 2011, 10, 5354-62");
                // The sender is cast to IProcessingNode. A sender of another type raises
                // InvalidCastException, which is handled by the general catch below.
                RescorePTMSites((IProcessingNode)sender);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Cancelling the shared token signals the scoring workers that ThreadManagement
                // was given before the abort is rethrown.
                m_searchCancel.Cancel();
                throw;
            }
            catch (MagellanProcessingException mpe)
            {
                m_searchCancel.Cancel();
                SendProcessingErrorMessage(mpe.Message);
                m_log.Error(mpe.Message, mpe);
                throw;
            }
            catch (Exception ex)
            {
                m_searchCancel.Cancel();
                // The message template takes the exception text and stack trace as its two
                // arguments. The exception is still rethrown afterwards so the framework sees the
                // failure.
                SendProcessingErrorMessage("Annotation of peptides failed, because the following exception is raised: {0} \n {1}", ex.Message, ex.StackTrace);
                m_log.Error("Annotation of peptides failed, because the following exception is raised: ", ex);
                throw;
            }
        }

        public void OnProcessingFinished(object sender, EventArgs eventArgs)
        {
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Picks the modification to score from the search node's parameters and collects its
        /// target residues. It returns true only when a matching modification exists and at least
        /// one target residue was found. Only one modification is ever scored, but the residues of
        /// every matching parameter are merged.
        /// </summary>
        protected virtual bool InitializeModification(ProcessingNodeInfo searchNode)
        {
            m_scoredModification = null;
            m_scoredTargetAminoAcids.Clear();


            // Default delta mass used for matching; it is replaced below only when the search node
            // uses average masses.
            double deltaMass = 79.9663;
            bool averageMassSet = false;
            // The first BooleanParameter with the average-mass purpose decides the mode: the loop
            // breaks whether that parameter is true or false.
            foreach (var param in searchNode.Parameters.Where(param => param.Value.IntendedPurpose == ParameterPurpose.UseAverageMasses))
            {
                BooleanParameter averageMass = param.Value as BooleanParameter;
                if (averageMass != null)
                {
                    if (!averageMass.Value)
                    {
                        break;
                    }
                    else
                    {
                        averageMassSet = true;
                        deltaMass = 79.9799;
                        break;
                    }
                }
            }

            List<ParameterPurpose> parameterPurposes = new List<ParameterPurpose>();
            parameterPurposes.Add(ParameterPurpose.QuantifiableModifications);
            parameterPurposes.Add(ParameterPurpose.FixedModifications);
            // Only quantifiable and fixed modification parameters that actually have a value are
            // considered.
            foreach (var param in searchNode.Parameters.Where(param => parameterPurposes.Contains(param.Value.IntendedPurpose) && param.Value.IsValueSet))
            {
                ModificationParameter nodeModificationParameter = param.Value as ModificationParameter;
                if (nodeModificationParameter != null)
                {
                    // Compares the average or monoisotopic delta mass, matching the mode chosen
                    // above, against the target within 0.0001.
                    if (NumericHelper.AreAproximatelyEqual(averageMassSet ? nodeModificationParameter.Modification.DeltaAverageMass : nodeModificationParameter.Modification.DeltaMass, deltaMass, massAccuracy: 0.0001))
                    {
                        if (m_scoredModification == null)//just take first matching modification
                        {
                            m_scoredModification = nodeModificationParameter.Modification;
                        }

                        // Merges residues without duplicates. For example, one matching parameter
                        // on S and T followed by one on T and Y yields S, T, Y in that order.
                        foreach (char targetAminoAcid in nodeModificationParameter.Acids.Select((c) => c.OneLetterCode))
                        {
                            if (!m_scoredTargetAminoAcids.Contains(targetAminoAcid))
                            {
                                m_scoredTargetAminoAcids.Add(targetAminoAcid);
                            }
                        }
                    }
                }
            }

            if (m_scoredModification != null && m_scoredTargetAminoAcids.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns this node's own tolerance value unless UseDefaultTolerance is set. In that case
        /// each FragmentMassTolerance parameter of the search node is converted with
        /// GetToleranceInU(1000), and the last one found wins. If none is found, the node's own
        /// value stays.
        /// </summary>
        private double GetMassTolerance(ProcessingNodeInfo searchNode)
        {
            double massTolerance = FragmentTolerance.Value.Tolerance;
            if (UseDefaultTolerance.Value)
            {
                foreach (var param in searchNode.Parameters.Where((KeyValuePair<string, ProcessingNodeParameter> param) => param.Value.IntendedPurpose == ParameterPurpose.FragmentMassTolerance))
                {
                    MassToleranceParameter massToleranceParam = param.Value as MassToleranceParameter;
                    if (massToleranceParam != null)
                    {
                        massTolerance = massToleranceParam.Value.GetToleranceInU(1000);
                    }
                }
            }
            return massTolerance;
        }

        /// <summary>
        /// Tag tying progress messages to the progress entry registered in SetParameters.
        /// </summary>
        private readonly string s_progressInfoTagPTMSiteScoring = "PTMSiteScoring_ProcessSpectra";
        private readonly HashSet<IProcessingNode> m_searchNodes = new HashSet<IProcessingNode>();
        /// <summary>
        /// Residues of the scored modification. It is cleared on each InitializeModification call,
        /// and the same list object is stored in allModifications, so AddModifications can append
        /// to it.
        /// </summary>
        private List<char> m_scoredTargetAminoAcids = new List<char>();

        /// <summary>
        /// Token shared with ThreadManagement. It is cancelled by every failure path in
        /// OnAllResultsSent.
        /// </summary>
        private CancellationTokenSource m_searchCancel = new CancellationTokenSource();
        #endregion

        /// <summary>
        /// Runs one full localization pass for a search node. The order is fixed: reset counters,
        /// pick the modification (otherwise report and return), build the modification tables, load
        /// the query items, start the progress consumer, run the scorer, then save. The fields set
        /// here must exist before ThreadManagement calls GetNewDataPackage.
        /// </summary>
        private void RescorePTMSites(IProcessingNode searchNode)
        {
            try
            {
                stopWatchTotalTime = Stopwatch.StartNew();
                string msg = string.Format("Localizing phosphorylation sites for {0} ({1})", searchNode.DisplayName, searchNode.ProcessingNodeNumber);
                m_log.Debug(msg);
                workflow = ProcessingServices.WorkflowRepository.GetWorkflow();
                searchNodeInfo = workflow.WorkflowTree.GetNodeByProcessingNodeNumber(searchNode.ProcessingNodeNumber);
                _searchNode = searchNode;
                // Counters are accumulated by GetNewDataPackage and reported at the end, so they
                // are zeroed before any package is built.
                totalNumberOfPeptidesPacked = 0;
                totalNumberOfSpectraPacked = 0;

                // Without a matching dynamic modification nothing is scored. The finally block
                // still runs on this early return.
                if (!InitializeModification(searchNodeInfo))
                {
                    msg = string.Format("Site localization isn't performed for {0} ({1}), because no appropriate PTM is specified as dynamic modification in the search.", searchNode.DisplayName, searchNode.ProcessingNodeNumber);
                    SendProcessingMessage(msg);
                    m_log.Info(msg);
                    return;
                }

                double massTolerance = GetMassTolerance(searchNodeInfo);

                msg = string.Format("Localizing {0} ({1}) for {2} ({3}) with a fragment ion mass tolerance of {4} m/z ", m_scoredModification.ModificationName, new string(m_scoredTargetAminoAcids.ToArray()), searchNode.DisplayName, searchNode.ProcessingNodeNumber, Math.Round(massTolerance,3));

                // A limit of 0 means unlimited for both limits; the message wording follows that
                // rule.
                msg += MaxPTMCount.Value == 0 ? "allowing an unlimited number of PTMs with neutral loss " : string.Format("allowing a maximum of {0} PTMs with neutral loss ", MaxPTMCount.Value);
                msg += MaxIsoformCount.Value == 0 ? "and an unlimited number of isoforms per peptide." : string.Format("and {0} isoforms per peptide.", MaxIsoformCount.Value);

                SendProcessingMessage(msg);
                m_log.Info(msg);

                peptideReaderService = ProcessingServices.Get<IPeptideItemReaderService>(true);
                massPeakReaderService = ProcessingServices.Get<IMassPeakQueryItemReaderService>(true);


                #region Get data
                // Registry of modification to residues, seeded with the scored modification.
                // AddModifications grows it as peptides with other modifications are converted.
                allModifications = new Dictionary<AAModification, List<char>>();
                allModifications.Add(m_scoredModification, m_scoredTargetAminoAcids);
                // Every scorer modification built in this class uses the symbol '1'.
                var ptmScoreModification = GetPtmScoreModification(m_scoredModification, '1', m_scoredTargetAminoAcids);

                ptmAAModifications = new Dictionary<AAModification, AminoAcidModification>();
                ptmAAModifications.Add(m_scoredModification, ptmScoreModification);

                // A separate copy, so residues that AddModifications appends to
                // m_scoredTargetAminoAcids do not change the filter and grouping rules used for
                // packages.
                ptmTargetAminoAcids = new List<char>(m_scoredTargetAminoAcids);

                scoredPTMModID = m_scoredModification.ID;

                IEnumerable<MassPeakQueryItem> massPeakQueryItems = massPeakReaderService.ReadMassPeakQueryItemsForSearchNodes(workflow, new List<ProcessingNodeInfo>() { searchNodeInfo }, IdentificationTarget.Isoform, SequenceOrigin.Dynamic);
                // Counted separately from the item list and used only as the denominator of
                // progress percentages.
                totalNumberOfSpectra = massPeakReaderService.NumberOfMassPeakQueryItemsForSearchNodes(workflow, new List<ProcessingNodeInfo>() { searchNodeInfo });
                peptideItemReader = peptideReaderService.GetPeptideItemReader(workflow, searchNodeInfo);
                

                // Materialized so GetNewDataPackage can walk it by index.
                listMassPeakQueryItems = massPeakQueryItems.ToList();
                // The cursor marks the last examined item; -1 makes the first package start at
                // index 0.
                lastPackedSpectraIndex = -1;
                #endregion

                // FIFO queue that ThreadManagement receives through GetProgressMessageQueue.
                progressMessageQueue = new BlockingCollection<ThreadManagement.progressMessage>(new ConcurrentQueue<ThreadManagement.progressMessage>());

                // Background consumer of progress messages. Text messages are logged and
                // forwarded; count messages become percentages. BlockingCollection.Take throws
                // once the collection is completed and empty; the catch absorbs that and the task
                // ends.
                Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            ThreadManagement.progressMessage message;
                            double oldPercentage = -1.0;
                            while (!progressMessageQueue.IsCompleted)
                            {
                                message = progressMessageQueue.Take();
                                if(message.type == ThreadManagement.progressMessage.typeOfMessage.textMessage)
                                {
                                     if (message.message != null)
                                     {
                                        m_log.DebugFormat("({0}) {1}", ProcessingNodeNumber, message.message);
                                        SendProcessingMessage(message.message);
                                     }
                                }
                                else
                                {
                                     // Fraction of all spectra processed. A progress message is
                                     // sent only when it has risen by at least one point since the
                                     // last one sent. For example, with 2000 spectra the first
                                     // count message (0 processed) sends 0%, and the next one sent
                                     // needs at least 20 processed.
                                     double percentage = (double)message.spectraProcessed / totalNumberOfSpectra;
                                     if (percentage >= oldPercentage + 0.01)
                                     {
                                         oldPercentage = percentage;
                                         SendProcessingMessage(new ProcessingMessage(this, 0, 100, (int)(percentage * 100.0), s_progressInfoTagPTMSiteScoring));
                                     }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });

                // Hands this node (as the package source), the cancel token, both limits, the
                // neutral-loss setting as text, the tolerance, the scorer modification and the
                // spectrum total to the scorer.
                ThreadManagement pTMScorer = new ThreadManagement(this, m_searchCancel, MaxIsoformCount.Value, MaxPTMCount.Value, ScoreNLPeaksToo.ValueToString(), massTolerance, ptmScoreModification,totalNumberOfSpectra);
                // The lines that follow read ErrorHappened and PTMResult right after this call
                // returns.
                pTMScorer.StartPTMLocalisation();

                if (pTMScorer.ErrorHappened)
                {
                    throw new Exception("ERROR: PhosphoRS3 Scoring failed due to some exceptions");
                }

                #region Write Data
                // Results go to custom data fields owned by this node and linked to the search
                // node passed here.
                SaveOutput(pTMScorer.PTMResult, _searchNode);
                #endregion

                stopWatchTotalTime.Stop();
                // Reports the spectra and peptides actually packed, which can be fewer than the
                // total because filtered-out spectra are skipped.
                msg = string.Format("Analysis of {0} spectra ({1} peptides) completed in {2}.", totalNumberOfSpectraPacked, totalNumberOfPeptidesPacked, StringHelper.GetDisplayString(stopWatchTotalTime.Elapsed));
                m_log.Debug(msg);
                SendProcessingMessage(msg);
            }

            catch (Exception e)
            {
                // Reports the message to the workflow before rethrowing, so the failure is visible
                // in both the log and the processing messages.
                string msg = e.Message;
                m_log.Debug(msg);
                SendProcessingMessage(msg);
                throw e;
            }

            finally
            {
                // Disposes the peptide reader on every exit, including the early return and
                // exceptions.
                if (peptideItemReader != null)
                    peptideItemReader.Dispose();
            }
        }

        /// <summary>
        /// Returns the queue created in RescorePTMSites; before that method runs it is null.
        /// </summary>
        BlockingCollection<ThreadManagement.progressMessage> ThreadManagement.IDataConection.GetProgressMessageQueue() {
            return progressMessageQueue;
        }
    
        /// <summary>
        /// Builds the next batch of work by walking listMassPeakQueryItems from the cursor. It
        /// stops once desiredPackageSize spectra with matching peptides are collected. It returns
        /// one entry per isoform group of those spectra, or null when nothing is left. For example,
        /// with size 2 and items 0 and 2 of five matching, the walk stops at index 2 and the next
        /// call starts at 3. The out counts cover this package only.
        /// </summary>
        List<ThreadManagement.SpectraPackageItem> ThreadManagement.IDataConection.GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked)
        {
            numberOfSpectraPacked = 0;
            numberOfPeptidesPacked = 0;

            // After a full walk the cursor sits at Count - 1. The loop below then does not run,
            // the cache stays empty, and the call returns null through the empty branch.
            if (lastPackedSpectraIndex >= listMassPeakQueryItems.Count)
                return null;
            
            bool found;
            List<PeptideItem> peptideItems;
            List<IMP.PhosphoRS.Peak> peaksFromPP;
            PeptideItem firstPeptideItem;
            PeptideSpectrumMatch psm;
            AminoAcidSequence seq;
            MassPeakQueryItem item;
            Dictionary<int, IMP.PhosphoRS.Peak[]> peaksCache;
            List<ThreadManagement.SpectraPackageItem> data;

            Dictionary<MassPeakQueryItem, List<PeptideItem>> cachedPeptideItems = new Dictionary<MassPeakQueryItem, List<PeptideItem>>(desiredPackageSize);
            data = new List<ThreadManagement.SpectraPackageItem>(desiredPackageSize);
            var packedQueryItems = new List<MassPeakQueryItem>(desiredPackageSize);
                       

            for (int i = lastPackedSpectraIndex + 1; i < listMassPeakQueryItems.Count; ++i)
            {
                item = listMassPeakQueryItems[i];
                // Reads every peptide of the spectrum and keeps only those with a supported
                // activation type that carry the scored modification.
                peptideItems = GetFilteredPeptideItems(peptideItemReader.ReadPeptideItems(item), scoredPTMModID, ptmTargetAminoAcids);
                if (peptideItems.Count > 0)
                {
                    ++numberOfSpectraPacked;
                    numberOfPeptidesPacked += peptideItems.Count;
                    packedQueryItems.Add(item);

                    cachedPeptideItems.Add(item, peptideItems);

                    // The limit counts spectra, not peptides, so a package can hold many more
                    // groups than desiredPackageSize.
                    if (cachedPeptideItems.Count >= desiredPackageSize)
                    {
                        lastPackedSpectraIndex = i;
                        break;
                    }
                }
                // Non-matching spectra also advance the cursor, so they are never read again.
                lastPackedSpectraIndex = i;
            }
            if (cachedPeptideItems.Count <= 0)
            {
                return null;
            }
            else
            {
                // All spectra of the package are fetched in one request.
                List<int> searchSpectra = cachedPeptideItems.Keys.Select(queryItem => queryItem.SpectrumID).ToList();

                peaksCache = new Dictionary<int, IMP.PhosphoRS.Peak[]>();
                foreach (Thermo.Magellan.MassSpec.MassSpectrum spectrum in
                    ProcessingServices.SpectrumProcessingService.GetSpectraForSpectrumIDs(this, searchSpectra))
                {
                    peaksFromPP = new List<IMP.PhosphoRS.Peak>();
                    foreach (MassCentroid mc in spectrum.PeakCentroids)
                    {
                        // Positions are rounded to 5 decimals and intensities to 2 before being
                        // handed to the scorer.
                        peaksFromPP.Add(new IMP.PhosphoRS.Peak(Math.Round(mc.Position,5), Math.Round(mc.Intensity,2)));
                    }
                    // Keyed by spectrum ID. A second spectrum with the same ID would make Add
                    // throw.
                    peaksCache.Add(spectrum.Header.SpectrumID, peaksFromPP.ToArray());
                }

                for (int massPeakIndex = 0; massPeakIndex < packedQueryItems.Count; massPeakIndex++)
                {
                    // peaks is a field reused for each item; it is cleared so a failed lookup
                    // cannot leave the previous spectrum's peaks in place.
                    peaks = null;
                    item = packedQueryItems[massPeakIndex];

                    // Forcing EThcD overrides the type that would otherwise be parsed from the
                    // item's activation types.
                    SpectrumType spectrumType = TreatAsEThcD.Value ? SpectrumType.EThcD : PhosphoRSTypeConverter.ParseType(item.ActivationTypes);

                    // Each packed item was added to the cache in the walk above, so this lookup is
                    // expected to succeed; a miss throws.
                    found = cachedPeptideItems.TryGetValue(item, out peptideItems);
                    if (!found)
                    {
                        throw new ArgumentException("Failed to find a a massPeakQueryItem in Library");
                    }
                    found = peaksCache.TryGetValue(item.SpectrumID,out peaks);
                    if (!found)
                    {
                        throw new MagellanProcessingException(string.Format("Failed to retrieve peak list for mass peak {0}!", item.SpectrumID));
                    }

                    // Each group shares one sequence and one modification set; its first,
                    // best-ranked peptide represents the group in the scorer.
                    foreach (List<PeptideItem> isoPepGroup in GetIsoformPeptideGroups(peptideItems, scoredPTMModID, ptmTargetAminoAcids))
                            {
                                firstPeptideItem = isoPepGroup.First();
                                // Registers any modification of the representative peptide first,
                                // so GetPtmScorePeptideSequence finds a scorer modification for it
                                // instead of throwing.
                                AddModifications(firstPeptideItem, allModifications, ptmAAModifications);

                                seq = GetPtmScorePeptideSequence(firstPeptideItem, ptmAAModifications);


                                // The group is scored when its count of neutral-loss modifications
                                // is within MaxPTMCount, or when the limit is 0. With the default
                                // of 10, a peptide with 3 such sites is scored and one with 11 is
                                // not.
                                if ((seq.GetModificationAASeqPosPairs(true).Count <= MaxPTMCount.Value) || (MaxPTMCount.Value == 0))
                                    {
                                            psm = new PeptideSpectrumMatch(firstPeptideItem.PeptideID, spectrumType, (int)item.Charge, 1d, peaks, seq);

                                            List<Tuple<int, List<int>>> positionIsoformGroups = new List<Tuple<int, List<int>>>(isoPepGroup.Count);
                                            foreach (PeptideItem isoformPeptide in isoPepGroup)
                                            {
                                                var modificationMap = isoformPeptide.GetModificationMap();
                                                // Positions of the scored modification on target
                                                // residues, sorted ascending; sites on other
                                                // residues are left out. Modifications mapped at 5
                                                // and 3 give [3, 5].
                                                List<int> usedModPositions = modificationMap.Where((Pair<int, ChemicalModification> posAndMod) => posAndMod.Second.ID == scoredPTMModID && ptmTargetAminoAcids.Contains(isoformPeptide.Sequence[posAndMod.First])).Select((s) => s.First).OrderBy((o) => o).ToList();
                                                positionIsoformGroups.Add(new Tuple<int, List<int>>(isoformPeptide.PeptideID, usedModPositions));
                                            }
                                            // The weight is the group's share of the spectrum's
                                            // peptides; for example, 3 of 4 gives 0.75.
                                            data.Add(new ThreadManagement.SpectraPackageItem(psm, (double)isoPepGroup.Count / peptideItems.Count, positionIsoformGroups));
                                        
                                    }
                                    else
                                    {
                            
                                            // Groups over the limit are still passed on, by
                                            // peptide IDs with a reason text, so they appear in
                                            // the results without being scored.
                                            data.Add(new ThreadManagement.SpectraPackageItem(isoPepGroup.Select((w) => w.PeptideID).ToList(), (double)isoPepGroup.Count / peptideItems.Count, "Too many NL-allowing PTMs"));
                                    }
                            }
                }

                // A package whose groups produced no entries is returned as null, like an
                // exhausted walk.
                if (data.Count <= 0)
                {
                    data = null;
                }


                #region ProgressMessage Writing
                    // Running totals for the final summary message in RescorePTMSites.
                    totalNumberOfSpectraPacked += numberOfSpectraPacked;
                    totalNumberOfPeptidesPacked += numberOfPeptidesPacked;

                    return data;
            #endregion

            }     
        }
        /// <summary>
        /// Sends an integer percentage only when it exceeds lastProgress. For example, 37 of 200
        /// gives 18. Integer division means a total of 0 raises DivideByZeroException.
        /// </summary>
        private bool showProgress(int numberOfSpectraProcessed, int totalNumberOfSpectra)
        {
            //Calculate progress
            int newProgress = numberOfSpectraProcessed * 100 / totalNumberOfSpectra;
            if (newProgress > lastProgress)
            {
                lastProgress = newProgress;
                SendProcessingMessage(new ProcessingMessage(this, 0, 100, newProgress, s_progressInfoTagPTMSiteScoring));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps, in input order, peptides whose activation type is HCD, CID, ETD variants, EThcD
        /// or ECD and that carry at least one modification with the given ID. A peptide is added at
        /// most once, however many such sites it has.
        /// </summary>
        private List<PeptideItem> GetFilteredPeptideItems(IEnumerable<PeptideItem> peptideItems, int modificationID, List<char> targetAminoAcids)
        {
            List<PeptideItem> filteredPeptides = new List<PeptideItem>();
            foreach (PeptideItem pepItem in peptideItems)
            {
                if (pepItem.ActivationTypes == ActivationTypes.Hcd || pepItem.ActivationTypes == ActivationTypes.Eted || 
                        pepItem.ActivationTypes == ActivationTypes.Etd_Supplemental || pepItem.ActivationTypes == ActivationTypes.Ethcd ||
                        pepItem.ActivationTypes == ActivationTypes.Ecd || pepItem.ActivationTypes == ActivationTypes.Cid)
                {
                    foreach (var position2Modification in pepItem.GetModificationMap())
                    {
                        if (position2Modification.Second.ID == modificationID)
                        {
                            filteredPeptides.Add(pepItem);
                            break;
                        }
                    }
                }
            }
            return filteredPeptides;
        }

        /// <summary>
        /// Records, for each modification on the peptide, the residue it sits on. When a
        /// modification is new or gains a residue, its scorer modification is rebuilt from the
        /// updated list. For example, the scored modification registered on S and T, met on Y,
        /// becomes S, T, Y and is recreated.
        /// </summary>
        private void AddModifications(PeptideItem peptideItem, IDictionary<AAModification, List<char>> allModifications, IDictionary<AAModification, AminoAcidModification> ptmModifications)
        {
            try
            {
                foreach (var position2Modification in peptideItem.GetModificationMap())
                {

                    // A map entry that is not an AAModification gives a null key, which the
                    // dictionary lookup rejects with an exception.
                    AAModification modification = position2Modification.Second as AAModification;
                    bool modificationChanged = false;
                    List<char> targetAAs = null;
                    if (!allModifications.TryGetValue(modification, out targetAAs))
                    {
                        targetAAs = new List<char>();
                        targetAAs.Add(peptideItem.Sequence[position2Modification.First]);
                        allModifications.Add(modification, targetAAs);
                        modificationChanged = true;
                    }
                    else
                    {
                        if (!targetAAs.Contains(peptideItem.Sequence[position2Modification.First]))
                        {
                            targetAAs.Add(peptideItem.Sequence[position2Modification.First]);
                            modificationChanged = true;
                        }
                    }

                    if (modificationChanged)
                    {
                        // The rebuilt entry always uses the symbol '1', like the one created in
                        // RescorePTMSites.
                        AminoAcidModification pTMScoreModification = null;
                        char symbol = '1';
                        if (ptmModifications.TryGetValue(modification, out pTMScoreModification))
                        {
                            // The old entry is removed so Add below does not fail on the existing
                            // key.
                            ptmModifications.Remove(modification);
                        }
                        

                        pTMScoreModification = GetPtmScoreModification(modification, symbol, targetAAs);
                        ptmModifications.Add(modification, pTMScoreModification);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Builds the scorer's modification from the given symbol, the name, the abbreviation
        /// (passed twice), the delta mass and the constant 97.976896, with the target residues
        /// parsed from their one-letter codes.
        /// </summary>
        private AminoAcidModification GetPtmScoreModification(AAModification modification, char symbol, List<char> targetAminoAcids)
        {
            return new AminoAcidModification(symbol, modification.ModificationName, modification.Abbreviation, modification.Abbreviation, modification.DeltaMass, 97.976896, AminoAcidSequence.ParseAASequence(new string(targetAminoAcids.ToArray())));
        }


        /// <summary>
        /// Converts a peptide into the scorer's sequence type. Each modification in the peptide's
        /// map is placed on the N terminus, the C terminus or the residue at its position,
        /// according to its position type. A later terminal modification overwrites an earlier one
        /// on the same terminus. Any modification missing from modificationMap throws.
        /// </summary>
        private AminoAcidSequence GetPtmScorePeptideSequence(PeptideItem peptideItem, IDictionary<AAModification, AminoAcidModification> modificationMap)
        {
            List<IMP.PhosphoRS.AminoAcid> aaSequence = AminoAcidSequence.ParseAASequence(peptideItem.Sequence);
            IMP.PhosphoRS.Terminus nTerminus = new IMP.PhosphoRS.Terminus(FragmentIonTerminalType.NTerminus);
            IMP.PhosphoRS.Terminus cTerminus = new IMP.PhosphoRS.Terminus(FragmentIonTerminalType.CTerminus);

            AminoAcidModification pTMScoreModification;
            foreach (var position2Modification in peptideItem.GetModificationMap())
            {
                if (modificationMap.TryGetValue(position2Modification.Second as AAModification, out pTMScoreModification))
                {
                    AAModification currentMod = position2Modification.Second as AAModification;
                    switch (currentMod.PositionType)
                    {
                        case AminoAcidModificationPositionType.NTerminus:
                        case AminoAcidModificationPositionType.NPep:
                            nTerminus.Modification = pTMScoreModification;
                            break;
                        case AminoAcidModificationPositionType.CTerminus:
                        case AminoAcidModificationPositionType.CPep:
                            cTerminus.Modification = pTMScoreModification;
                            break;
                        case AminoAcidModificationPositionType.AminoAcid:
                            aaSequence[position2Modification.First].Modification = pTMScoreModification;
                            break;
                    }
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Peptide modification isn't available!");
                }
            }

            // The sequence is created without an ID; identification travels separately through the
            // peptide IDs in each package entry.
            return new AminoAcidSequence(Constants.IDNotSet, aaSequence, nTerminus, cTerminus);
        }

        /// <summary>
        /// Lazily yields groups of peptides that belong together for scoring. Peptides are split by
        /// sequence (in order of first appearance), then sorted by rank. Repeatedly, the
        /// best-ranked remaining peptide and every peptide with the same sorted modification IDs
        /// and the same count of scored sites on non-target residues are taken as one group. For
        /// example, two ranks carrying the scored modification once on different target residues
        /// form one group.
        /// </summary>
        private IEnumerable<List<PeptideItem>> GetIsoformPeptideGroups(IEnumerable<PeptideItem> peptides, int modificationID, List<char> targetAminoAcids)
        {
            string[] peptideSequences = peptides.GroupBy((g) => g.Sequence).Select((g) => g.Key).ToArray();
            foreach (string pepSeq in peptideSequences)
            {

                var peptideItems = peptides.Where((g) => g.Sequence == pepSeq).ToList(); 
                peptideItems = peptideItems.OrderBy((o) => o.Rank).ToList();
                while (peptideItems.Count > 0)
                {
                    if (peptideItems.Count > 1)
                    {
                        Func<PeptideItem, List<int>> getModificationIdsByAscendingOrder = (peptideItem) => peptideItem.GetModificationMap().Select((s) => s.Second.ID).OrderBy((o) => o).ToList();
                        Func<PeptideItem, int> getUnusedPTMModifications = (peptideItem) => peptideItem.GetModificationMap().Where((posAndMod) => posAndMod.Second.ID == modificationID && !targetAminoAcids.Contains(peptideItem.Sequence[posAndMod.First])).Count();
                        List<int> modificationsOfCurrentIsoform = getModificationIdsByAscendingOrder(peptideItems.First());
                        int numberOfUnusedMods = getUnusedPTMModifications(peptideItems.First());
                        // The two functions define group identity: an equal sorted ID list, for
                        // example [21, 35], and an equal number of scored modifications on
                        // non-target residues.
                        List<PeptideItem> isoPeptideItems = peptideItems.FindAll((r) => getModificationIdsByAscendingOrder(r).SequenceEqual(modificationsOfCurrentIsoform) && getUnusedPTMModifications(r) == numberOfUnusedMods);
                        // Except is a set operation, so duplicates are dropped along with the
                        // grouped items.
                        peptideItems = peptideItems.Except(isoPeptideItems).ToList();
                        yield return isoPeptideItems;
                    }
                    else
                    {
                        // The remaining single-item list is yielded and then cleared when
                        // iteration resumes, so a caller must finish with each group before asking
                        // for the next.
                        yield return peptideItems;
                        peptideItems.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Writes three custom peptide fields, keyed by fixed GUIDs and linked to this node and the
        /// search node: the score, the isoform confidence probability, and the site probabilities
        /// as text. Null or empty results write nothing.
        /// </summary>
        private void SaveOutput(IMP.PhosphoRS.PTMResultClass ptmResults, IProcessingNode searchNode)
        {
            try
            {
                if (ptmResults == null || ptmResults.Count == 0)
                {
                    return;
                }

                string msg = string.Format("Writing PTM scoring results to result file. The Result File has following size: {0}", ptmResults.Count);
                m_log.Info(msg);
                SendProcessingMessage(msg);

                ICustomDataService customDataService = ProcessingServices.CustomDataService;

                // Score field shown for PSMs, isoforms and peptides, marked as an ascending main
                // score and formatted with "0".
                CustomDataField customData = customDataService.GetOrCreateCustomDataField(WorkflowID, PTMSiteScorerGuids.pRSScoreGuid, "PhosphoRS Binomial Peptide Score", this.ProcessingNodeNumber, searchNode.ProcessingNodeNumber, CustomDataTarget.Peptide, Thermo.Magellan.BL.Data.CustomDataType.Float, CustomDataAccessMode.Read, DataVisibility.Public,
                    GroupVisibility.PSM | GroupVisibility.Isoform | GroupVisibility.Peptide, "ResultItemDataPurpose/ResultItemMainScoreAscending", PlotType.PlotCollection, "0", 1);
                customDataService.WriteDouble(customData, ptmResults.PeptideIdPrsScoreMap);

                // Probability field with the same visibility as the score, formatted as a
                // percentage with "P1".
                customData = customDataService.GetOrCreateCustomDataField(WorkflowID, PTMSiteScorerGuids.pRSProbabilityGuid, "PhosphoRS Isoform Confidence Probability", this.ProcessingNodeNumber, searchNode.ProcessingNodeNumber, CustomDataTarget.Peptide, Thermo.Magellan.BL.Data.CustomDataType.Float, CustomDataAccessMode.Read, DataVisibility.Public,
                    GroupVisibility.PSM | GroupVisibility.Isoform | GroupVisibility.Peptide, null, PlotType.PlotCollection, "P1", 1);
                customDataService.WriteDouble(customData, ptmResults.PeptideIdPrsProbabilityMap);

                // Site probabilities are stored as text, hidden, and grouped under isoforms only.
                customData = customDataService.GetOrCreateCustomDataField(WorkflowID, PTMSiteScorerGuids.pRSSiteProbabilities, "PhosphoRS Site Probabilities", this.ProcessingNodeNumber, searchNode.ProcessingNodeNumber, CustomDataTarget.Peptide, Thermo.Magellan.BL.Data.CustomDataType.FloatArray, CustomDataAccessMode.Read, DataVisibility.Hidden,
                    GroupVisibility.Isoform, null, PlotType.None, "0", 1);
                customDataService.WriteString(customData, ptmResults.PeptideIdPrsSiteProbabilitiesMap);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Registry of modifications to residues for the current pass, set in RescorePTMSites and
        /// grown by AddModifications.
        /// </summary>
        private Dictionary<AAModification, List<char>> allModifications;
        /// <summary>
        /// Scorer modification for each registered modification; GetPtmScorePeptideSequence throws
        /// for any modification missing here.
        /// </summary>
        private Dictionary<AAModification, AminoAcidModification> ptmAAModifications;
        private IProcessingNode _searchNode;
        private int totalNumberOfSpectra;
        private List<char> ptmTargetAminoAcids;
        private int scoredPTMModID;
        private Stopwatch stopWatchTotalTime;
        /// <summary>
        /// Index of the last query item examined by GetNewDataPackage.
        /// </summary>
        private int lastPackedSpectraIndex;
        /// <summary>
        /// Peak array of the spectrum currently being packed, reassigned for every item.
        /// </summary>
        private IMP.PhosphoRS.Peak[] peaks;
        private Thermo.Magellan.BL.Reporting.IPeptideItemReader peptideItemReader;
        /// <summary>
        /// Query items of the current search node, walked in order by GetNewDataPackage.
        /// </summary>
        private List<MassPeakQueryItem> listMassPeakQueryItems;
        private int totalNumberOfSpectraPacked;
        private int totalNumberOfPeptidesPacked;
        private Thermo.Magellan.BL.Data.Workflow workflow;
        private ProcessingNodeInfo searchNodeInfo;
        private AAModification m_scoredModification;

        public int processSpectraCount;

        private IPeptideItemReaderService peptideReaderService;
        private IMassPeakQueryItemReaderService massPeakReaderService;

        /// <summary>
        /// When true, GetMassTolerance takes the tolerance from the search node instead of
        /// FragmentTolerance.
        /// </summary>
        [ParameterInfo(Position = 1, Category = "1. Scoring", DisplayName = "Use Fragment Mass Tolerance of Search Node", Description = "Use the fragment mass tolerance set in the search node for matching fragment ion peaks.", DefaultValue = "True", IsAdvanced = true)]
        public BooleanParameter UseDefaultTolerance;
        /// <summary>
        /// Used only when UseDefaultTolerance is false, or when the search node has no
        /// fragment-tolerance parameter.
        /// </summary>
        [ParameterInfo(Position = 2, Category = "1. Scoring", DisplayName = "Fragment Mass Tolerance", Description = "The mass tolerance used for matching fragment ion peaks. \r\nNote: The set mass tolerance will only be used, when the 'Use Fragment Mass Tolerance of Search Node' parameter is set to false.", Subset = "Da|mmu",
            DefaultValue = "0.5 Da", MinimumValue = "0.0001 Da", MaximumValue = "1.0 Da", IsAdvanced = true, IntendedPurpose = ParameterPurpose.FragmentMassTolerance)]
        public MassToleranceParameter FragmentTolerance;

        /// <summary>
        /// Passed to ThreadManagement as its text value.
        /// </summary>
        [ParameterInfo(Position = 3, Category = "1. Scoring", DisplayName = "Consider neutral loss peaks for CID and HCD", Description = "Determines whether neutral loss peaks should be considered for scoring when analyzing CID or HCD data.By default, such peaks are scored for HCD spectra only because their inclusion for analysis of CID data has lead to an decrease in specificity of phospho-site localization.For ETD and ECD spectra neutral loss peaks are never scored.", UnderlyingType = typeof(ThreeStateSelection),
DefaultValue = "Automatic", IsMultiSelect = false, IsAdvanced = true)]
        public EnumParameter ScoreNLPeaksToo;

        /// <summary>
        /// When true, every spectrum in a package gets SpectrumType.EThcD regardless of its
        /// activation types.
        /// </summary>
        [ParameterInfo(Position = 4, Category = "1. Scoring", DisplayName = "Treat all spectra as EThcD", Description = "If this parameter is set to 'true' then phosphoRS will treat all analyzed spectra as EThcD, considering b- and y-ions as well as c- and z-ions for scoring.'False' would indicate that phosphoRS chooses automatically, which fragment ion types should be considered for site localization.", DefaultValue = "False", IsAdvanced = true)]
        public BooleanParameter TreatAsEThcD;

        /// <summary>
        /// Passed to ThreadManagement; 0 is reported as unlimited.
        /// </summary>
        [ParameterInfo(Position = 1, Category = "2. Performance", DisplayName = "Maximum Position Isoforms", Description = "Specifies the highest number of position isoforms per peptide. Peptides that exceed this cutoff will not be analyzed by phosphoRS. A value of '0' indicates that there should be no limitation.\nPlease note that this parameter dramatically influences the run-time of phosphoRS.", DefaultValue = "200", MinimumValue = "0", IsAdvanced = true)]
        public IntegerParameter MaxIsoformCount;
        /// <summary>
        /// Checked per isoform group in GetNewDataPackage; 0 disables the check.
        /// </summary>
        [ParameterInfo(Position = 1, Category = "2. Performance", DisplayName = "Maximum PTMs per peptide", Description = "Specifies the highest number of PTMs per peptide that may undergo any neutral molecular loss upon fragmentation. Peptides having more such modifications will not be analyzed by phosphoRS. A value of '0' indicates that there should be no limitation.\nPlease note that this parameter dramatically influences the run-time of phosphoRS.", DefaultValue = "10", MinimumValue = "0", IsAdvanced = true)]
        public IntegerParameter MaxPTMCount;

        /// <summary>
        /// Created for each pass in RescorePTMSites and shared with ThreadManagement through
        /// GetProgressMessageQueue.
        /// </summary>
        private BlockingCollection<ThreadManagement.progressMessage> progressMessageQueue;
        /// <summary>
        /// Last percentage sent by showProgress; it starts at 0, so 0% is never sent from there.
        /// </summary>
        private int lastProgress;

        /// <summary>
        /// Hands out modification symbols in a fixed order: digits 1 to 9, then a to z, then A to
        /// Z, 61 in all. Each read of NextSymbol advances the sequence.
        /// </summary>
        private class ModificationSymbolCreator
        {
            private IEnumerator<char> m_symbolEnumerator;

            public ModificationSymbolCreator()
            {
                m_symbolEnumerator = GetModificationSymbols().GetEnumerator();
            }

            public char NextSymbol
            {
                get
                {
                    m_symbolEnumerator.MoveNext();
                    return m_symbolEnumerator.Current;
                }
            }

            private static IEnumerable<char> GetModificationSymbols()
            {
                foreach (char symbol in CreateSymbolRange('1', '9'))
                {
                    yield return symbol;
                }

                foreach (char symbol in CreateSymbolRange('a', 'z'))
                {
                    yield return symbol;
                }

                foreach (char symbol in CreateSymbolRange('A', 'Z'))
                {
                    yield return symbol;
                }
            }

            private static IEnumerable<char> CreateSymbolRange(char first, char last)
            {
                // Converts the inclusive character range to codes and back. For example, '1' to
                // '9' gives a count of 9.
                return Enumerable.Range(first, last - first + 1).Select((int charCode) => (char)charCode);
            }
        }



        public static string ID_DELIMITER = ":";
        /// <summary>
        /// One logger for the declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
