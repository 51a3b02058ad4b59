/*
 * Caches hanger geometry results per family type (FamilySymbol), keyed by the symbol's element id
 * and tied to one document at a time. On a cache miss it places a temporary instance of the type
 * at the origin, regenerates, and measures it with HangerGeometryAnalyzer. It then rolls back the
 * surrounding SubTransaction or Transaction, which discards both the instance and any type
 * activation. Failed analyses are cached as invalid results just like successful ones. All state
 * is static, so every caller shares one cache until the document identity changes, a type is
 * invalidated, or ClearCache is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MechanicalHangers.HangerGeometry
{
    /// <summary>
    /// Hanger aile tipindeki geometri bilgilerini tip-merkezli olarak sunar.
    /// Her aile tipi için geçici bir instance oluşturulup analiz edilir
    /// ve aynı aile tipindeki tüm instance'lar bu sonucu kullanır.
    /// </summary>
    public static class HangerGeometryCache
    {
        /// <summary>
        /// Holds valid and invalid results alike, so a type whose analysis failed is not retried
        /// until InvalidateType, ClearCache or a document switch removes its entry.
        /// </summary>
        private static readonly Dictionary<long, HangerBounds> _cache =
            new Dictionary<long, HangerBounds>();

        /// <summary>
        /// Element ids are only meaningful within one document, so the cache records which document
        /// its keys came from.
        /// </summary>
        private static string _lastDocumentId = null;

        /// <summary>
        /// FamilySymbol ID'sine göre hanger geometrisini döndürür.
        /// Aynı tipteki tüm instance'lar aynı sonucu alır.
        /// </summary>
        public static HangerBounds GetBounds(
            Document doc,
            FamilySymbol hangerSymbol,
            Action<string> progressCallback = null)
        {
            // Null input yields an invalid result without reading or writing the cache.
            if (doc == null || hangerSymbol == null)
            {
                return new HangerBounds
                {
                    IsValid = false,
                    Message = "Document veya FamilySymbol null"
                };
            }

            // Documents are told apart only by path plus title; alternating GetBounds calls
            // between documents A and B clear the cache on every switch and force re-analysis each
            // time.
            string docId = doc.PathName + "|" + doc.Title;
            if (docId != _lastDocumentId)
            {
                ClearCache();
                _lastDocumentId = docId;
            }

            long symbolId = hangerSymbol.Id.Value;

            // A hit returns without opening any transaction, so repeated calls for one type are
            // cheap.
            if (_cache.TryGetValue(symbolId, out var cachedBounds))
            {
                return cachedBounds;
            }

            if (progressCallback != null)
            {
                progressCallback($"[CACHE] {hangerSymbol.Name} analiz ediliyor...");
            }

            // AnalyzeAndCache stores the result itself, so this method only reports progress
            // around it.
            var bounds = AnalyzeAndCache(doc, hangerSymbol, progressCallback);

            if (progressCallback != null)
            {
                progressCallback($"[CACHE] {hangerSymbol.Name} cache'e eklendi");
            }

            return bounds;
        }

        private static HangerBounds AnalyzeAndCache(
            Document doc,
            FamilySymbol hangerSymbol,
            Action<string> progressCallback = null)
        {
            long symbolId = hangerSymbol.Id.Value;

            try
            {
                HangerBounds bounds;
                
                // When the caller already has a transaction open, the document is modifiable and a
                // new Transaction cannot be started, so a nested SubTransaction is used; otherwise
                // this code opens its own Transaction.
                if (doc.IsModifiable)
                {
                    bounds = AnalyzeWithSubTransaction(doc, hangerSymbol, progressCallback);
                }
                else
                {
                    bounds = AnalyzeWithNewTransaction(doc, hangerSymbol, progressCallback);
                }

                _cache[symbolId] = bounds;
                return bounds;
            }
            catch (Exception ex)
            {
                // An exception is converted into an invalid result and cached, so the failing type
                // is not analyzed again on later calls.
                var errorBounds = new HangerBounds
                {
                    IsValid = false,
                    Message = $"Analiz sırasında hata: {ex.Message}"
                };
                _cache[symbolId] = errorBounds;
                return errorBounds;
            }
        }

        private static HangerBounds AnalyzeWithSubTransaction(
            Document doc,
            FamilySymbol hangerSymbol,
            Action<string> progressCallback = null)
        {
            // Everything done inside this sub-transaction is rolled back at the end, leaving the
            // caller's open transaction as it was.
            using (var subTrans = new SubTransaction(doc))
            {
                subTrans.Start();

                // An inactive symbol must be activated before an instance can be placed;
                // regeneration makes the activation take effect.
                if (!hangerSymbol.IsActive)
                {
                    hangerSymbol.Activate();
                    doc.Regenerate();
                }

                var pt = XYZ.Zero;

                FamilyInstance tempInstance = null;
                try
                {
                    // The level-less overload is tried first; if it throws, placement is retried
                    // with the first Level found in the document, and a second failure is
                    // swallowed so tempInstance stays null.
                    tempInstance = doc.Create.NewFamilyInstance(
                        pt,
                        hangerSymbol,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                }
                catch
                {
                    try
                    {
                        var level = GetAnyLevel(doc);
                        if (level != null)
                        {
                            tempInstance = doc.Create.NewFamilyInstance(
                                pt,
                                hangerSymbol,
                                level,
                                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        }
                    }
                    catch { }
                }

                // Reached when both placements failed or the document has no Level; the invalid
                // result is still cached by AnalyzeAndCache.
                if (tempInstance == null)
                {
                    subTrans.RollBack();
                    return new HangerBounds
                    {
                        IsValid = false,
                        Message = "Geçici instance oluşturulamadı"
                    };
                }

                // Regenerate so the new instance's geometry is current before it is measured.
                doc.Regenerate();

                var bounds = HangerGeometryAnalyzer.Analyze(tempInstance, progressCallback);

                // Rollback removes the temporary instance after measurement, so analysis leaves no
                // element behind.
                subTrans.RollBack();

                return bounds;
            }
        }

        /// <summary>
        /// Same steps as the sub-transaction path, run in a Transaction opened here because none is
        /// active; the transaction is never committed.
        /// </summary>
        private static HangerBounds AnalyzeWithNewTransaction(
            Document doc,
            FamilySymbol hangerSymbol,
            Action<string> progressCallback = null)
        {
            HangerBounds bounds;

            using (var trans = new Transaction(doc, "Hanger Geometry Analysis"))
            {
                trans.Start();

                if (!hangerSymbol.IsActive)
                {
                    hangerSymbol.Activate();
                    doc.Regenerate();
                }

                var pt = XYZ.Zero;

                FamilyInstance tempInstance = null;
                try
                {
                    tempInstance = doc.Create.NewFamilyInstance(
                        pt,
                        hangerSymbol,
                        Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                }
                catch
                {
                    try
                    {
                        var level = GetAnyLevel(doc);
                        if (level != null)
                        {
                            tempInstance = doc.Create.NewFamilyInstance(
                                pt,
                                hangerSymbol,
                                level,
                                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        }
                    }
                    catch { }
                }

                if (tempInstance == null)
                {
                    trans.RollBack();
                    return new HangerBounds
                    {
                        IsValid = false,
                        Message = "Geçici instance oluşturulamadı"
                    };
                }

                doc.Regenerate();

                bounds = HangerGeometryAnalyzer.Analyze(tempInstance, progressCallback);

                // Rolled back inside the using block; bounds is declared outside it so it can be
                // returned after disposal.
                trans.RollBack();
            }

            return bounds;
        }

        private static Level GetAnyLevel(Document doc)
        {
            // Takes whichever Level the collector yields first, or null when the document has
            // none.
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElement() as Level;
        }

        /// <summary>
        /// Does not reset _lastDocumentId, so the next call for the same document starts with an
        /// empty cache but no extra clear.
        /// </summary>
        public static void ClearCache()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Removes one type so its next GetBounds call re-analyzes it; null or invalid ids are
        /// ignored.
        /// </summary>
        public static void InvalidateType(ElementId symbolId)
        {
            if (symbolId != null && symbolId != ElementId.InvalidElementId)
            {
                _cache.Remove(symbolId.Value);
            }
        }

        public static int CacheCount => _cache.Count;

        public static bool IsCached(FamilySymbol symbol)
        {
            if (symbol == null) return false;
            // Checks only the id, not which document the entry belongs to.
            return _cache.ContainsKey(symbol.Id.Value);
        }

        /// <summary>
        /// Each entry prints two lines: the id with "Family : Type" resolved through the given
        /// document, then the cached value's ToString. The name falls back to "?" when doc is null,
        /// the id is not a FamilySymbol, or the lookup throws.
        /// </summary>
        public static string GetCacheDebugInfo(Document doc)
        {
            if (_cache.Count == 0)
                return "Cache boş";

            var sb = new StringBuilder();
            sb.AppendLine($"Cache kayıt sayısı: {_cache.Count}");
            sb.AppendLine("---");

            foreach (var kvp in _cache)
            {
                string typeName = "?";
                try
                {
                    var sym = doc?.GetElement(new ElementId(kvp.Key)) as FamilySymbol;
                    if (sym != null)
                        typeName = $"{sym.Family.Name} : {sym.Name}";
                }
                catch { }

                sb.AppendLine($"  [{kvp.Key}] {typeName}");
                sb.AppendLine($"       {kvp.Value}");
            }

            return sb.ToString();
        }
    }
}
