/*
 * Defines enums for PDF export: OCR tuning, RC4 encryption strength, combinable export and
 * restriction flags, and named page sizes.
 */
using System;

namespace Obnevio.DocumentServices
{
    public enum OcrOptimizationMode
    {
        Balanced,
        Speed,
        Accuracy
    }

    public enum PdfEncryption
    {
        RC4_40Bit,
        RC4_128Bit
    }

    /// <summary>
    /// Each value is a separate bit so options can be OR-ed together; 64 and 128 are not used, and
    /// None is zero.
    /// </summary>
    [Flags]
    public enum PdfExportOptions
    {
        None = 0,
        IncludeElecDoc = 1,
        IncludeText = 2,
        RestrictDegradedPrinting = 4,
        RestrictModifyContents = 8,
        RestrictCopying = 16,
        RestrictModifyAnnotations = 32,
        RestrictFillIn = 256,
        RestrictScreenReaders = 512,
        RestrictDocumentAssembly = 1024,
        RestrictPrinting = 2048,
        PdfAConformance = 4096,
        CreateBlankImageOnEmptyPdf = 8192
    }

    /// <summary>
    /// Members take implicit values from zero in this order, so inserting or reordering changes any
    /// stored numeric value.
    /// </summary>
    public enum PdfPageSize
    {
        Letter,
        Legal,
        Ledger,
        Tabloid,
        Halfletter,
        Folio,
        Executive,
        Quarto,
        USStdFanfold,
        SuperB,
        USGovtLetter,
        A0,
        A1,
        A2,
        A3,
        A4,
        A5,
        A6,
        A7,
        A8,
        A9,
        A10,
        B0,
        B1,
        B2,
        B3,
        B4,
        B5,
        B6,
        B7,
        B8,
        B9,
        B10,
        ArchA,
        ArchB,
        ArchC,
        ArchD,
        ArchE,
        ArchE1,
        JisB4,
        JisB5,
        JisB6,
        F4,
        Statement
    }
}
