/*
 * Each method turns an error or status code into an XElement for the caller to send or store; no
 * state is kept between calls. Every builder looks up the code's text in Definitions.ErrorString
 * or Definitions.StatusString, and each enum member has an entry there. Error builders put the
 * caller's strMsg in a command_id element, and BuildDeviceErrorXml puts it first. Status and error
 * codes are written in hex, so FirmwareUpdating (11) becomes "B". Most builders catch exceptions,
 * write them to the console and still return the partly built response.
 */
using System;
using System.Xml.Linq;
using Trimble.FlashUtility.Interop;
using CalleRex;

internal static class StatusXmlBuilder
{
    #region Method (Using Mainly for XML.)
    /// <summary>
    /// Builds a response with the message, a formatted numeric code and the error text, and adds
    /// device details only for Success with a non-null Session.
    /// </summary>
    internal static XElement BuildDeviceErrorXml(DeviceRecord record, Definitions.ErrorCode err, string strMsg)
    {
        XElement response = new XElement(StringLookup.GetString(33712));
        response.Add(new XElement(StringLookup.GetString(33347), strMsg));
        // The device element is appended only at the end of the try, so an exception part-way
        // through leaves the response without any device details.
        XElement device = new XElement(StringLookup.GetString(33361));
        response.Add(new XElement(StringLookup.GetString(33390), string.Format(StringLookup.GetString(33400), (int)err)));
        // This lookup sits outside the try, so an integer cast to ErrorCode that has no entry
        // throws to the caller.
        response.Add(new XElement(StringLookup.GetString(33404), Definitions.ErrorString[err]));

        try
        {
            if (err == Definitions.ErrorCode.Success && record.Session != null)
            {
                device.Add(new XElement(StringLookup.GetString(33288), record.Session.NodeName));
                device.Add(new XElement(StringLookup.GetString(33305), record.Session.NodeId));
                device.Add(new XElement(StringLookup.GetString(33326), record.SerialNumber));
                device.Add(new XElement(StringLookup.GetString(33336), record.LegacyConfig));

                // The node id text is split after its third character; for example "ABC12345"
                // gives prefix "ABC" and remainder "12345". An id shorter than three characters
                // throws here and is caught below.
                string strNodeId = record.Session.NodeId.ToString();
                string strPrefix = strNodeId.Substring(0, 3);
                strNodeId = strNodeId.Substring(3);
                device.Add(new XElement(StringLookup.GetString(33332), strPrefix));
                device.Add(new XElement(StringLookup.GetString(33472), strNodeId));

                // A year above 1900 counts as a real date; otherwise the element holds an empty
                // string. The warranty date below follows the same rule.
                string strServiceDate = record.NextServiceDate.Year > 1900 ? string.Format(StringLookup.GetString(33503), record.NextServiceDate) : "";
                device.Add(new XElement(StringLookup.GetString(33516), strServiceDate));
                string strWarrantyDate = record.WarrantyDate.Year > 1900 ? string.Format(StringLookup.GetString(33503), record.WarrantyDate) : "";
                device.Add(new XElement(StringLookup.GetString(33532), strWarrantyDate));

                device.Add(new XElement(StringLookup.GetString(33419), record.Battery.BatteryLevel));
                device.Add(new XElement(StringLookup.GetString(33414), record.Battery.BatteryOk));

                // An accuracy of zero or less is replaced by a fixed lookup string rather than its
                // number; the vertical accuracy below is handled the same way.
                device.Add(new XElement(StringLookup.GetString(33424), record.HzAccuracy > 0f ? record.HzAccuracy.ToString() : StringLookup.GetString(33440)));
                device.Add(new XElement(StringLookup.GetString(33444), record.VAccuracy > 0f ? record.VAccuracy.ToString() : StringLookup.GetString(33440)));
                device.Add(new XElement(StringLookup.GetString(33460), record.ConfigState));

                // Model needs at least four elements. Only the first is cast to char before
                // formatting, and a lookup string is then removed from the result.
                string strModel = string.Format(StringLookup.GetString(33092), (char)record.Model[0], record.Model[1], record.Model[2], record.Model[3]);
                strModel = strModel.Replace(StringLookup.GetString(33109), string.Empty);
                device.Add(new XElement(StringLookup.GetString(33111), strModel));

                response.Add(device);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
        return response;
    }

    /// <summary>
    /// Returns a status element whose message joins the status text and strMsg after a comma. With
    /// the default empty strMsg, the message ends in ", ".
    /// </summary>
    internal static XElement BuildStatusXml(Definitions.StatusCode status, string strMsg = "")
    {
        //For CreateXml
        XElement statusResp = new XElement("status");
        string strResp = string.Format("string:{0}, {1}", Definitions.StatusString[status], strMsg);
        statusResp.Add(
                new XElement("code", string.Format("{0:X}", (int)status)),
                new XElement("message", strResp));
        return statusResp;
    }

    /// <summary>
    /// Same as BuildStatusXml, plus four children copied from the flash progress item: file index,
    /// stage, current erase task index and task count.
    /// </summary>
    internal static XElement BuildProgressXml(Definitions.StatusCode status, FlashProgressItem fProgress, string strMsg = "")
    {
        //For CreateXml
        XElement statusResp = new XElement("status");
        string strResp = string.Format("string:{0}, {1}", Definitions.StatusString[status], strMsg);
        statusResp.Add(
                new XElement("code", string.Format("{0:X}", (int)status)),
                new XElement("message", strResp),
                new XElement("sndFileIndex", fProgress.sFI),
                new XElement("stage", fProgress.stage),
                new XElement("curEraseTaskIndex", fProgress.nTaskIndex),
                new XElement("totalTask", fProgress.nTaskCount));
        return statusResp;
    }

    /// <summary>
    /// device_status, written in lowercase as "success" or "fail", is added only when err is
    /// Success. A failed Success call still reports code Success.
    /// </summary>
    internal static XElement BuildErrorFlagXml(Definitions.ErrorCode err, string strMsg, bool isSuccess)
    {
        XElement response = new XElement("response");
        response.Add(new XElement("command_id", strMsg));

        try
        {
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", Definitions.ErrorString[err]));

            if (err == Definitions.ErrorCode.Success)
            {
                response.Add(new XElement("device_status", isSuccess ? "success" : "fail"));
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());

            // The catch appends a code element and a message holding the exception text after
            // whatever the try had already added.
            string strError = string.Format("Error: {0}", e.Message);
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", strError));
        }
        return response;
    }

    /// <summary>
    /// The response carries two message elements: the caller's strMessage first, then the error
    /// text added inside the try.
    /// </summary>
    internal static XElement BuildErrorMessageXml(Definitions.ErrorCode err, string strMsg, string strMessage = "")
    {
        //For CreateXml
        XElement response = new XElement("response");
        response.Add(new XElement("command_id", strMsg));
        response.Add(new XElement("message", strMessage));

        try
        {
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", Definitions.ErrorString[err]));
        }
        catch (Exception e)
        {
            string strError = e.ToString();               
            Console.WriteLine(strError);

            strError = string.Format("Error: {0}", e.Message);
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", strError));
        }
        return response;
    }

    /// <summary>
    /// Like BuildErrorMessageXml, plus a chunk_size element holding ChunkSize as given, with no
    /// range check.
    /// </summary>
    internal static XElement BuildErrorDetailXml(Definitions.ErrorCode err, string strMsg, int ChunkSize, string strMessage = "")
    {
        //For CreateXml
        XElement response = new XElement("response");
        response.Add(new XElement("command_id", strMsg));
        response.Add(new XElement("message", strMessage));            

        try
        {
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", Definitions.ErrorString[err]));
            response.Add(new XElement("chunk_size", ChunkSize));
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());

            string strError = string.Format("Error: {0}", e.Message);
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", strError));
        }
        return response;
    }

    /// <summary>
    /// Like BuildErrorFlagXml, but the element is named operation and uses "Success" or "Fail". Its
    /// catch only logs, so no exception text is added.
    /// </summary>
    internal static XElement BuildErrorStateXml(Definitions.ErrorCode err, string strMsg, bool isSuccess)
    {
        XElement response = new XElement("response");
        response.Add(new XElement("command_id", strMsg));

        try
        {
            response.Add(new XElement("code", string.Format("{0:X}", (int)err)));
            response.Add(new XElement("message", Definitions.ErrorString[err]));

            if (err == Definitions.ErrorCode.Success)
            {
                response.Add(new XElement("operation", isSuccess ? "Success" : "Fail"));
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
        return response;
    }
    #endregion
}
