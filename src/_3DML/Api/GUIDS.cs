/*
 * Holds the COM interface and class IDs as strings. The class factories compare requested IDs
 * against them, and ExeCOMServer registers its factories under the two class IDs.
 */
using System;

namespace _3DML.Api
{
    static class GUIDS
    {
        internal const String I3DMLExtractor = "695CC9F0-B12E-4692-AB5C-7FF6659E2DE0";
        internal const String I3DMLExtractorEvents = "4992AD8C-328F-47B7-B540-1E771A6D25E8";
        internal const String _3DMLExtractor = "F03EA3D4-BA6E-4B62-9F6F-964CCBD5377B";

        internal const String I3DMLCreator = "174E7257-5317-4CAF-9511-32DA97F6AE0F";
        internal const String I3DMLCreatorEvents = "23961EC7-70E6-4BE8-AA74-BC0C92EDBAC8";
        internal const String _3DMLCreator = "0951E2A2-0D43-4A6D-BD90-3B6FB41DEE60";
    }
}
