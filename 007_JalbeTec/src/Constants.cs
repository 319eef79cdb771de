/*
 * Holds shared identifier length limits, status codes and boolean byte values, and checks whether
 * a variable name belongs to a fixed set of names.
 */
using System;
using System.Collections.Generic;

namespace JalbeTec;

public static class Constants
{
    public const int MaxIdentLen = 32;
    /// <summary>
    /// Status codes are inverted from boolean habit: success is zero and failure is one.
    /// </summary>
    public const int SdFailure = 1;
    public const int SdSuccess = 0;
    public const byte SdFalse = 0x00;
    public const byte SdTrue = 0x01;

    /// <summary>
    /// Returns true only for an exact, case-sensitive match, so "available" or "Available " would
    /// not match "Available".
    /// </summary>
    public static bool IsSpecialVarName(string varName)
        => s_specialVarNames.Contains(varName);

    /// <summary>
    /// The ordinal comparer compares raw characters with no culture or case folding.
    /// </summary>
    private static readonly HashSet<string> s_specialVarNames = new(new string[]
    {
        "Supported_Features",
        "TASE2_Version",
        "Bilateral_Table_ID",
        "DSConditions_Detected",
        "Event_Code_Detected",
        "Next_DSTransfer_Set",
        "Transfer_Set_Name",
        "Transfer_Set_Time_Stamp",
        "Available",
        "Curve",
        "Curve_Segment_Description",
        "DO_Actual",
        "DO_Cancel",
        "DO_New_Sched",
        "DO_Rev_Sched",
        "DSConditions",
        "Forecast",
        "General_Data_Report",
        "General_Data_Response",
        "IM_Transfer_Set",
        "Info_Mess_Header",
        "Matrix_Id",
        "Next_TSTransfer_Set",
        "Reference_Num",
        "Request_Id",
        "StatusAvailable",
        "StatusUnAvailable",
        "Status_Available",
        "Status_UnAvailable",
        "TAConditions_Detected",
        "TA_Account_Request",
        "TA_NoSegments_Periodic",
        "TA_NoSegments_Profile",
        "TA_Profile_Value",
        "TA_Segments_Periodic",
        "TA_Segments_Profile",
        "TA_Transfer_Set",
        "TA_Transmission_Segment",
        "TA_Transmission_Segment_Profile",
        "Transfer_Report_ACK",
        "Transfer_Report_NACK",
        "TSConditions_Detected",
        "UnAvailable"
    }, StringComparer.Ordinal);
}
