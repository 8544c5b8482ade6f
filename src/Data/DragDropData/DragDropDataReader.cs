/*
 * Parses an XML configuration string into three lists: encoders, cameras bound to those encoders,
 * and camera sequences built from numbered steps and actions. Read loads the document once and
 * then fills the lists in a fixed order, because cameras resolve EncoderIdRef against EncoderList
 * and sequence actions resolve CameraIdRef against CameraList. Failures are logged and swallowed
 * at several levels, so a bad element or document leaves whatever was parsed before it in the
 * lists. Read never clears the lists, so repeated calls accumulate results; after Dispose the
 * lists are null and the reader is no longer usable.
 */
using System;
using System.Collections.Generic;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData
{
    using log4net;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;                              
    using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
    using System.Linq;
    
    // This class is for reading the XML that's dragged and dropped from Config.Decoder to MWC UI.
    //
    // <VmsConfig formatversion="1">
    //   <Content>
    //     <EncoderList>
    //       <Encoder Id="{encoder-guid}" EncryptionIV="" EncoderConnectionStringEncrypted="" EncoderConnectionString="rtsp://203.0.113.10/rtsp_tunnel?inst=1" />
    //     </EncoderList>
    //     <CameraList>
    //       <Camera Id="camera-guid" EncoderIdRef="{encoder-guid}" LogicalNumber="501" InputNumber="1" StreamNumber="1" DisplayName="Camera 1" />
    //     </CameraList>
    //     <Sequence>
    //       <Step StepNumber="1" DwellTime="5">
    //         <Action ActionNumber="1" CameraIdRef="camera-guid"/>
    //       </Step>
    //       <Step StepNumber="2" DwellTime="6">
    //         <Action ActionNumber="1"/>
    //       </Step>
    //     </Sequence>
    //   </Content>
    // </VmsConfig>
    //
    // Usage:
    //   using(DragDropDataReader oDrag_Drop_Reader = new DragDropDataReader())
    //   {
    //      oDrag_Drop_Reader.Read(sXml);
    //      do something...
    //   }
    //
    internal sealed class DragDropDataReader: IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DragDropDataReader));

        //----------------------------------------------------
        // variables
        //----------------------------------------------------
        public List<EncoderInfo> EncoderList { get; private set; }
        /// <summary>
        /// Holds one CameoInfo per Camera element whose encoder was found; sequence steps are built
        /// from entries found here.
        /// </summary>
        public List<CameoInfo> CameraList { get; private set; }
        /// <summary>
        /// One SequenceInfo per action column: entry i of a Sequence element collects action i of
        /// every accepted step.
        /// </summary>
        public List<SequenceInfo> SequenceList { get; private set; }
        private bool Disposed { get; set; }
        
        /// <summary>
        /// Clears each sequence's step list before dropping the lists; Disposed is set in finally,
        /// so even a failure while clearing marks the reader disposed and a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    if (EncoderList != null)
                    {
                        EncoderList.Clear();
                        EncoderList = null;
                    }

                    if (CameraList != null)
                    {
                        CameraList.Clear();
                        CameraList = null;
                    }

                    if (SequenceList != null)
                    {
                        foreach (SequenceInfo sci in SequenceList)
                        {
                            sci.SequenceSteps.Clear();
                        }

                        SequenceList.Clear();
                        SequenceList = null;
                    }
                }
            }
            finally
            {
                Disposed = true;
            }
        }

        public DragDropDataReader()
        {
            EncoderList = new List<EncoderInfo>();
            CameraList = new List<CameoInfo>();
            SequenceList = new List<SequenceInfo>();
        }

        //----------------------------------------------------
        // functions
        //----------------------------------------------------

        public void Read(string xml)
        {
            try
            {
                // DTDs are rejected (a document containing one throws, which is caught below and
                // logged) and no resolver is set, so no external resource is resolved during
                // parsing.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                XElement xmlRoot;
                // A null xml string makes StringReader throw; like any parse error it lands in the
                // catch below with all three lists unchanged.
                using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
                {
                    xmlRoot = XElement.Load(reader);
                }
                // ReadCamera looks up encoders and ReadSequence looks up cameras loaded by the
                // earlier calls, so this order must be kept.
                ReadEncoder(xmlRoot);
                ReadCamera(xmlRoot);
                ReadSequence(xmlRoot);
            }
            catch(Exception e)
            {
                Logger.WarnFormat("Failed to Read Drag&Drop data: {0}", e);
            }
        }

        private void ReadEncoder(XElement xmlRoot)
        {
            try
            {
                if (xmlRoot == null)
                {
                    return;
                }

                // Only direct children of the root named Content are searched; the root's own name
                // is not checked, and LocalName comparison ignores namespaces. Several Content or
                // EncoderList elements all contribute.
                foreach (XElement vmsConfig in xmlRoot.Elements())
                {
                    if (vmsConfig.Name.LocalName == "Content")
                    {
                        foreach (XElement content in vmsConfig.Elements())
                        {
                            if (content.Name.LocalName == "EncoderList")
                            {
                                foreach (XElement encoder in content.Elements())
                                {
                                    if (encoder.Name.LocalName == "Encoder")
                                    {
                                        // The inner try lets one malformed Encoder be logged and
                                        // skipped without stopping the rest.
                                        try
                                        {
                                            // Absent attributes come back as null from
                                            // GetAttributeValue; whether the encoder is kept is
                                            // decided by EncoderInfo.IsValid.
                                            string sId = GetAttributeValue(encoder, "Id");
                                            string sEncryptionIV = GetAttributeValue(encoder, "EncryptionIV");
                                            string sEncoderConnectionStringEncrypted = GetAttributeValue(encoder, "EncoderConnectionStringEncrypted");
                                            string sEncoderConnectionString = GetAttributeValue(encoder, "EncoderConnectionString");

                                            EncoderInfo ei = new EncoderInfo();
                                            ei.Init(sId, sEncryptionIV, sEncoderConnectionStringEncrypted, sEncoderConnectionString);
                                            if (ei.IsValid())
                                            {
                                                EncoderList.Add(ei);
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.WarnFormat("Reading encoder XML failed: {0}", exception);
                                        }
                                }
                              }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.WarnFormat("Failed to ReadEncoder: {0}", e);
            }
        }

        private void ReadCamera(XElement xmlRoot)
        {
            try
            {
                if (xmlRoot == null)
                {
                    return;
                }

                foreach (XElement vmsConfig in xmlRoot.Elements())
                {
                    if (vmsConfig.Name.LocalName == "Content")
                    {
                        foreach (XElement content in vmsConfig.Elements())
                        {
                            if (content.Name.LocalName == "CameraList")
                            {
                                foreach (XElement camera in content.Elements())
                                {
                                    if (camera.Name.LocalName == "Camera")
                                    {
                                        try
                                        {
                                            string sEncoderIdRef = GetAttributeValue(camera, "EncoderIdRef");
                                            // A camera whose EncoderIdRef is missing or matches no
                                            // loaded encoder is skipped without a log entry;
                                            // otherwise it takes that encoder's connection string.
                                            EncoderInfo ei = FindEncoderById(sEncoderIdRef);
                                            if (ei != null)
                                            {
                                                string sDisplayName = GetAttributeValue(camera, "DisplayName");
                                                string sLogicalNumber = GetAttributeValue(camera, "LogicalNumber");
                                                string sId = GetAttributeValue(camera, "Id");
                                                string sInputNumber = GetAttributeValue(camera, "InputNumber");
                                                string sStreamNumber = GetAttributeValue(camera, "StreamNumber");

                                                CameoInfo ci = new CameoInfo();
                                                ci.Init(sDisplayName, sLogicalNumber, sId, ei.EncoderConnectionString, sInputNumber, sStreamNumber);
                                                CameraList.Add(ci);
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.WarnFormat("Reading camera XML failed: {0}", exception);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WarnFormat("Failed to ReadCamera: {0}", e);
            }
        }

        private void ReadSequence(XElement xmlRoot)
        {
            try
            {
                if (xmlRoot == null)
                {
                    return;
                }

                foreach (XElement vmsConfig in xmlRoot.Elements())
                {
                    if (vmsConfig.Name.LocalName == "Content")
                    {
                        foreach (XElement content in vmsConfig.Elements())
                        {
                            if (content.Name.LocalName == "Sequence")
                            {
                                // Reset for each Sequence element; -1 means no step with a
                                // positive DwellTime has been accepted yet.
                                int iActionCount = -1;
                                // Steps are looked up by number from 1 to the count of all child
                                // elements, so numbering must run contiguously from 1: with steps
                                // numbered 1, 2 and 4 the loop tries 1 to 3, finds no step 3 and
                                // never reads step 4.
                                int iStepCount = content.Elements().Count();
                                for (int iStepIdx = 1; iStepIdx <= iStepCount; iStepIdx++)
                                {
                                    XElement xStep = GetElementWithAttribute(content, "StepNumber", iStepIdx.ToString());
                                        if (xStep != null)
                                        {
                                            // A missing DwellTime gives Convert.ToInt32(null) = 0,
                                            // so the step is skipped; a non-numeric value throws,
                                            // reaches the outer catch and stops reading all
                                            // remaining steps and Sequence elements.
                                            int iDwellTime = Convert.ToInt32(GetAttributeValue(xStep, "DwellTime"));
                                            if (iDwellTime > 0)
                                            {
                                                int iActionCntInStep = xStep.Elements().Count();
                                                // The first accepted step fixes how many sequences
                                                // this element creates; if it has no child elements
                                                // the count is 0 and no later step adds anything.
                                                if (iActionCount == -1)
                                                {
                                                    iActionCount = iActionCntInStep;
                                                    for (int iActIdx = 0; iActIdx < iActionCount; iActIdx++)
                                                    {
                                                        SequenceList.Add(new SequenceInfo());
                                                    }
                                                }
                                                else if (iActionCount != iActionCntInStep)
                                                {
                                                    // The mismatch is only logged: extra actions in this
                                                    // step are ignored and missing ones become clean
                                                    // steps below.
                                                    Logger.WarnFormat("ReadSequence: Step number:{0}; expected {1} actions but found {2} actions", iStepIdx, iActionCount, iActionCntInStep);
                                                }

                                                for (int iActIdx = 1; iActIdx <= iActionCount; iActIdx++)
                                                {
                                                    CameoInfo ci = null;
                                                    // An action that is missing, has no CameraIdRef or
                                                    // names an unknown camera yields a
                                                    // SequenceStepCleanCameo; in the sample, step 2's
                                                    // action has no CameraIdRef, so the single sequence
                                                    // gets a connect step with DwellTime 5 followed by a
                                                    // clean step with DwellTime 6.
                                                    XElement xAction = GetElementWithAttribute(xStep, "ActionNumber", iActIdx.ToString());
                                                    if (xAction != null)
                                                    {
                                                        string sCameraId = GetAttributeValue(xAction, "CameraIdRef");
                                                        ci = FindCameraById(sCameraId);
                                                    }

                                                    SequenceStep ss;
                                                    if (ci != null)
                                                    {
                                                        ss = new SequenceStepConnectCamera(ci);
                                                    }
                                                    else
                                                    {
                                                        ss = new SequenceStepCleanCameo();
                                                    }

                                                    // The step then goes to index Count - iActionCount +
                                                    // iActIdx - 1: if an earlier Sequence element added
                                                    // 2 sequences and this one 3, Count is 5, action 1
                                                    // goes to index 2 and action 3 to index 4.
                                                    ss.DwellTime = iDwellTime;
                                                    // Every sequence gets exactly one step per accepted
                                                    // step, so all sequences keep the same length. This
                                                    // Sequence element's sequences are the last ones added.
                                                    SequenceList[SequenceList.Count - iActionCount + iActIdx - 1].SequenceSteps.Add(ss);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
            }
            catch (Exception e)
            {
                Logger.WarnFormat("Failed to ReadSequence: {0}", e);
            }
        }

        /// <summary>
        /// Linear search returning the first encoder whose Id equals id by case-sensitive ordinal
        /// comparison; a null or empty id or no match returns null. With a non-empty id it throws
        /// once the reader is disposed, because EncoderList is then null.
        /// </summary>
        public EncoderInfo FindEncoderById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                foreach (EncoderInfo eci in EncoderList)
                {
                    if (eci.Id == id)
                    {
                        return eci;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search over CameraList, which also holds cameras from earlier Read calls; with
        /// duplicate Ids the first one loaded wins.
        /// </summary>
        public CameoInfo FindCameraById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                foreach (CameoInfo ci in CameraList)
                {
                    if (ci.Id == id)
                    {
                        return ci;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when elem is null, the name is empty or the lookup throws, but
        /// null when the attribute is simply absent, because the explicit conversion of a null
        /// XAttribute yields null.
        /// </summary>
        private static string GetAttributeValue(XElement elem, string attributeName)
        {
            string sRetVal = string.Empty;
            try
            {
                if (elem != null && !string.IsNullOrEmpty(attributeName))
                {
                    sRetVal = (string) elem.Attribute(attributeName);
                }
            }
            catch (Exception)
            {
                sRetVal = string.Empty;
            }

            return sRetVal;
        }

        /// <summary>
        /// Returns the first direct child whose attribute equals value by exact string comparison,
        /// so StepNumber="01" does not match "1"; later duplicates are ignored, and null is
        /// returned when nothing matches or an argument is null or empty.
        /// </summary>
        private static XElement GetElementWithAttribute(XElement parent, string attributeName, string value)
        {
            try
            {
                if (parent != null && !string.IsNullOrEmpty(attributeName) && !string.IsNullOrEmpty(value))
                {
                    foreach (XElement child in parent.Elements())
                    {
                        if (GetAttributeValue(child, attributeName) == value)
                        {
                            return child;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WarnFormat("Failed to GetElementWithAttribute: {0}", e);
            }

            return null;
        }
    }
}
