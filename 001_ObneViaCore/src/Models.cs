/*
 * Declares two enums: printer update kinds and HTTP extractor strategies.
 */
namespace ObneVia.Core;

public enum PrinterUpdateType { Added, IpChanged, ModelChanged }

public enum HttpExtractorType { HtmlXPath, RegexPattern, DirectGet, MultiXPathSum, LexmarkTable6Sum, HpPlotterMetersCalc }
