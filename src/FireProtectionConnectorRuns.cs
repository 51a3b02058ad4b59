using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.DB;

namespace MechanicalHangers
{
    public static class FireProtectionConnectorRuns
    {
        /// <summary>
        /// Graph node identity for one connector: the placement it came from, its owner's integer
        /// id and its host-space origin rounded to whole steps. Two connectors that touch but
        /// belong to different owners stay separate nodes, while two connectors of one owner that
        /// round to the same point become a single node.
        /// </summary>
        private struct ConnWorldKey : IEquatable<ConnWorldKey>, IComparable<ConnWorldKey>
        {
            public int InstanceIndex;    // 0 = host, 1..n = links
            public int OwnerIntId;
            public long Xq, Yq, Zq;

            /// <summary>
            /// Orders keys field by field, instance first and Z last, giving the total order
            /// EdgeWorld relies on to store each edge's ends in a fixed order.
            /// </summary>
            public int CompareTo(ConnWorldKey other)
            {
                if (InstanceIndex != other.InstanceIndex) return InstanceIndex.CompareTo(other.InstanceIndex);
                if (OwnerIntId != other.OwnerIntId) return OwnerIntId.CompareTo(other.OwnerIntId);
                if (Xq != other.Xq) return Xq.CompareTo(other.Xq);
                if (Yq != other.Yq) return Yq.CompareTo(other.Yq);
                return Zq.CompareTo(other.Zq);
            }
            public bool Equals(ConnWorldKey o)
                => InstanceIndex == o.InstanceIndex && OwnerIntId == o.OwnerIntId && Xq == o.Xq && Yq == o.Yq && Zq == o.Zq;
            public override bool Equals(object obj) => obj is ConnWorldKey && Equals((ConnWorldKey)obj);
            /// <summary>
            /// Combines all five fields, consistent with Equals, so Dictionary and HashSet lookups
            /// in adj and used find equal keys.
            /// </summary>
            public override int GetHashCode()
                => (((InstanceIndex * 397 ^ OwnerIntId) * 397 ^ Xq.GetHashCode()) * 397 ^ Yq.GetHashCode()) * 397 ^ Zq.GetHashCode();
        }

        /// <summary>
        /// Undirected edge between two nodes, used to mark edges already walked so that no run is
        /// traced twice.
        /// </summary>
        private struct EdgeWorld : IEquatable<EdgeWorld>
        {
            public ConnWorldKey A, B;
            public EdgeWorld(ConnWorldKey k1, ConnWorldKey k2)
            {
                // The smaller key always goes into A, so new EdgeWorld(x, y) and new EdgeWorld(y,
                // x) are equal and hash alike.
                if (k1.CompareTo(k2) <= 0) { A = k1; B = k2; } else { A = k2; B = k1; }
            }
            public bool Equals(EdgeWorld other) => A.Equals(other.A) && B.Equals(other.B);
            public override bool Equals(object obj) => obj is EdgeWorld && Equals((EdgeWorld)obj);
            public override int GetHashCode() => (A.GetHashCode() * 397) ^ B.GetHashCode();
        }

        /// <summary>
        /// Returns the runs for one system as ordered connector lists. The quantize step sets how
        /// close two origins must be to share a key, the angle and skew tolerances decide which
        /// connector pairs count as facing each other, and the snap tolerance limits how far apart
        /// coincident connectors from different documents may be. Each run starts and ends at a
        /// branching, dead-end or loop point, and runs with fewer than two connectors are dropped.
        /// </summary>
        public static List<List<Connector>> BuildConnectorRunsForSystem(
            Document hostDoc,
            string systemName,
            double positionQuantizeFeet = 1.0 / 1000000.0,
            double inlineOppAngleTolDeg = 7.5,
            bool includeLinks = true,
            double crossDocSnapTolFeet = 0.01,
            double crossDocSkewTolFeet = 0.01)
        {
            if (hostDoc == null) throw new ArgumentNullException(nameof(hostDoc));
            // A blank or whitespace-only name throws ArgumentNullException just as null does.
            if (string.IsNullOrWhiteSpace(systemName)) throw new ArgumentNullException(nameof(systemName));

            // Packs come back host first, then one per loaded link instance, each already holding
            // its system connectors with host origins, axes and keys.
            var packs = CollectWorldConnectorsForSystem(hostDoc, systemName, positionQuantizeFeet, includeLinks);

            // allConnByKey maps each node back to its record for the final conversion.
            // connByInstOwner groups records by placement and then by owner id, so the
            // internal-edge passes can see all connectors of one element together.
            var allConnByKey = new Dictionary<ConnWorldKey, ConnWorldRec>();
            var connByInstOwner = new Dictionary<int, Dictionary<int, List<ConnWorldRec>>>();

            for (int pi = 0; pi < packs.Count; pi++)
            {
                var pack = packs[pi];
                if (!connByInstOwner.TryGetValue(pack.InstanceIndex, out var byOwner))
                {
                    byOwner = new Dictionary<int, List<ConnWorldRec>>();
                    connByInstOwner[pack.InstanceIndex] = byOwner;
                }

                for (int i = 0; i < pack.Conns.Count; i++)
                {
                    var c = pack.Conns[i];
                    // If two connectors of one owner round to the same key, the later record
                    // replaces the earlier one here, while both remain in the owner list below.
                    allConnByKey[c.Key] = c;

                    if (!byOwner.TryGetValue(c.OwnerId.IntegerValue, out var list))
                    {
                        list = new List<ConnWorldRec>();
                        byOwner[c.OwnerId.IntegerValue] = list;
                    }
                    list.Add(c);
                }
            }

            // ---- adjacency: undirected, no pruning ----
            var adj = new Dictionary<ConnWorldKey, HashSet<ConnWorldKey>>();
            // Every collected connector gets a node even if it never receives an edge; a node with
            // no neighbours later becomes a break node that yields no run.
            foreach (var k in allConnByKey.Keys)
                adj[k] = new HashSet<ConnWorldKey>();

            // (1) AllRefs 연결 간선: 같은 시스템 오너의 커넥터끼리 연결
            for (int pi = 0; pi < packs.Count; pi++)
            {
                var pack = packs[pi];

                for (int wi = 0; wi < pack.Conns.Count; wi++)
                {
                    var rec = pack.Conns[wi];
                    // Reference edges join each connector to the connectors its AllRefs reports,
                    // but only when the other side's owner was marked as a system member in this
                    // same pack.
                    ConnectorSet allRefs = rec.Connector.AllRefs;
                    if (allRefs != null )
                    {        
                        foreach (  Connector refConn in allRefs)
                        {
                            if (refConn != null && refConn.Owner != null)
                            {
                                int ownerId = refConn.Owner.Id.IntegerValue;

                                // 오너가 우리 시스템인가?
                                if (pack.SystemOwnerMap.TryGetValue(ownerId, out bool inSystem))
                                {
                                    if (inSystem)
                                    {

                                        // 반대쪽 월드 좌표/축 계산 (host로)
                                        XYZ oppWorldorigin = pack.ToHost.OfPoint(refConn.Origin);

                                        // The other connector's key is rebuilt with the same
                                        // transform and quantize step used during collection, so
                                        // it equals the stored key when that connector was
                                        // gathered from this pack.
                                        var oppKey = MakeKey(pack.InstanceIndex,
                                            refConn.Owner.Id.IntegerValue, oppWorldorigin, positionQuantizeFeet);

                                        // 두 커넥터 키가 모두 실제로 존재할 때만 연결
                                        HashSet<ConnWorldKey> recAdj;
                                        if (adj.TryGetValue(rec.Key, out recAdj) && adj.ContainsKey(oppKey))
                                        {


                                            // Both directions are added so adj stays symmetric;
                                            // the HashSet ignores the repeat when the other
                                            // connector later reports the same reference back.
                                            recAdj.Add(oppKey);
                                            adj[oppKey].Add(rec.Key);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // (2) fittings: 같은 피팅의 inline(마주보는) 커넥터 쌍 연결
            //     curves: 같은 커브에서 가장 먼 두 커넥터 연결
            for (int pi = 0; pi < packs.Count; pi++)
            {
                var pack = packs[pi];
                // Internal edges give each node its second neighbour: a connector usually has one
                // reference edge to the element it touches and one internal edge across its own
                // pipe or through a straight fitting. With the default 7.5° tolerance, a
                // coupling's two ends are joined, while an elbow's ends (90° apart) and a tee's
                // branch are not, so those connectors keep degree 1 and end runs there.
                // Accessories get no internal edge from either pass.
                AddInternalEdgesForFittings(pack, connByInstOwner, adj, inlineOppAngleTolDeg, crossDocSkewTolFeet);
                AddInternalEdgesForCurves(pack, connByInstOwner, adj);
            }

            // (3) cross-doc coincident (links 켠 경우)
            if (includeLinks && packs.Count > 1)
            {
                // Compares every connector of each pack with every connector of each later pack,
                // so the cost grows with the product of their counts. A pair is joined when its
                // host origins lie within the snap tolerance and it passes the inline test, which
                // lets a pipe ending in one model continue into a pipe in another.
                for (int ai = 0; ai < packs.Count; ai++)
                {
                    for (int bi = ai + 1; bi < packs.Count; bi++)
                    {
                        var aList = packs[ai].Conns;
                        var bList = packs[bi].Conns;

                        for (int ia = 0; ia < aList.Count; ia++)
                        {
                            var ca = aList[ia];
                            for (int ib = 0; ib < bList.Count; ib++)
                            {
                                var cb = bList[ib];
                                // The cheaper distance test runs first, and the inline test is
                                // reached only for pairs close enough to snap.
                                if (ca.WorldOrigin.DistanceTo(cb.WorldOrigin) > crossDocSnapTolFeet) continue;
                                if (!IsInlineWorldPair(ca, cb, inlineOppAngleTolDeg, crossDocSkewTolFeet)) continue;

                                adj[ca.Key].Add(cb.Key);
                                adj[cb.Key].Add(ca.Key);
                            }
                        }
                    }
                }
            }

            // ---- 시작점 정의: deg != 2 (0 또는 1 또는 >=3) ----
            var breakNodes = new HashSet<ConnWorldKey>();
            // A node with any degree other than exactly two must start or stop a run: an open pipe
            // end or elbow side has 1, a junction has 3 or more, and an isolated connector has 0.
            foreach (var kv in adj)
            {
                if (kv.Value.Count != 2) breakNodes.Add(kv.Key);
            }

            // ---- run 순회 ----
            var used = new HashSet<EdgeWorld>();
            var runsKeys = new List<List<ConnWorldKey>>();

            // Runs are traced only from break nodes, once for each unused edge leaving them. A
            // chain from break node A to break node B is found from A, and because TraceRun marks
            // the chain's last edge into B as used, the later walk from B skips it, so the chain
            // appears once.
            foreach (var kv in adj)
            {
                ConnWorldKey a = kv.Key;
                HashSet<ConnWorldKey> nbrs = kv.Value;

                if (!breakNodes.Contains(a)) continue;

                foreach (var b in nbrs)
                {
                    var e = new EdgeWorld(a, b);
                    if (used.Contains(e)) continue;

                    List<ConnWorldKey> path = TraceRun(a, b, breakNodes, adj, used);
                    // A single edge between two break nodes still gives a two-key run.
                    if (path != null && path.Count >= 2)
                        runsKeys.Add(path);
                }
            }

            // 남은 사이클(Deg2 only)
            foreach (var kv in adj)
            {
                foreach (var b in kv.Value)
                {
                    // Any edge still unused at this point lies in a component with no break node,
                    // that is, a closed loop of degree-two nodes; TraceCycle walks it once and
                    // marks all of its edges.
                    var e = new EdgeWorld(kv.Key, b);
                    if (used.Contains(e)) continue;

                    var path = TraceCycle(kv.Key, b, adj, used);
                    if (path != null && path.Count >= 2)
                        runsKeys.Add(path);
                }
            }

            // ---- Revit Connector RUNS: convert ConnWorldKey runs -> List<Connector> runs ----
            var runsConns = new List<List<Connector>>(runsKeys.Count);

            // Converts each key path back to Revit connectors through allConnByKey and records
            // each connector's host position for the helpers that run later.
            for (int ri = 0; ri < runsKeys.Count; ri++)
            {
                var path = runsKeys[ri];
                if (path == null || path.Count < 2) continue;

                var connList = new List<Connector>(path.Count);
                for (int i = 0; i < path.Count; i++)
                {
                    if (allConnByKey.TryGetValue(path[i], out var rec))
                    {
                        connList.Add(rec.Connector);
                        // ConditionalWeakTable.Add throws when the key is already present, so any
                        // old entry is removed first and the stored position is replaced.
                        WorldOrigins.Remove(rec.Connector);
                        WorldOrigins.Add(rec.Connector, rec.WorldOrigin);
                    }
                }

                if (connList.Count >= 2)
                    runsConns.Add(connList);
            }

            return runsConns;
        }

        // ------- collection (host + links) + system filter -------
        // world 좌표/축까지 미리 계산해두기
        private sealed class InstancePack
        {
            /// <summary>
            /// InstanceIndex matches the index inside each ConnWorldKey, Doc is the document whose
            /// elements are read, and ToHost maps that document's coordinates into host coordinates
            /// (identity for the host).
            /// </summary>
            public int InstanceIndex;
            public Document Doc;
            public Transform ToHost;
            /// <summary>
            /// Conns holds one record per connector of each member owner, in collection order.
            /// </summary>
            public List<ConnWorldRec> Conns = new List<ConnWorldRec>();
            public Dictionary<int, bool> SystemOwnerMap = new Dictionary<int, bool>(); // ownerIntId -> belongsToSystem
        }

        

        // run 커넥터의 host 좌표 (링크는 GetTotalTransform 적용); run을 받는 함수들은 WorldOrigin으로 읽음
        private static readonly ConditionalWeakTable<Connector, XYZ> WorldOrigins = new ConditionalWeakTable<Connector, XYZ>();

        /// <summary>
        /// Returns the host position stored by BuildConnectorRunsForSystem, or else the connector's
        /// own Origin, which for a link connector is in link coordinates. The table is static and
        /// holds its keys weakly, so entries persist across calls but disappear along with
        /// connectors that are no longer referenced.
        /// </summary>
        private static XYZ WorldOrigin(Connector c) => WorldOrigins.TryGetValue(c, out var p) ? p : c.Origin;

        /// <summary>
        /// Per-connector record built once during collection, so later passes reuse the transformed
        /// origin, axis and key instead of recomputing them.
        /// </summary>
        private sealed class ConnWorldRec
        {
            public int InstanceIndex;
            public Document Doc;
            public ElementId OwnerId;
            public Connector Connector;
            public XYZ WorldOrigin;
            public XYZ WorldAxis;
            public FireProtectionConnectorRuns.ConnWorldKey Key;
        }

        /// <summary>
        /// Builds the host pack and, when links are included, one pack per RevitLinkInstance whose
        /// document is loaded. Unloaded links are skipped before an index is assigned, so the
        /// indexes stay consecutive. Two instances of the same link file give two packs with
        /// different transforms and indexes, so one linked element becomes a separate node for each
        /// placement.
        /// </summary>
        private static List<InstancePack> CollectWorldConnectorsForSystem(
            Document hostDoc,
            string systemName,
            double qStepFeet,
            bool includeLinks)
        {
            var packs = new List<InstancePack>();

            // host pack
            var hostPack = new InstancePack
            {
                InstanceIndex = 0,
                Doc = hostDoc,
                ToHost = Transform.Identity,
            };
            FillPackForSystem(hostPack, systemName, qStepFeet);
            packs.Add(hostPack);

            if (includeLinks)
            {
                var links = new FilteredElementCollector(hostDoc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>();

                int idx = 1;
                foreach (var li in links)
                {
                    Document ldoc = li.GetLinkDocument();
                    if (ldoc == null) continue;

                    var pack = new InstancePack
                    {
                        InstanceIndex = idx++,
                        Doc = ldoc,
                        ToHost = li.GetTotalTransform(),
                    };
                    FillPackForSystem(pack, systemName, qStepFeet);
                    packs.Add(pack);
                }
            }
            return packs;
        }

        /// <summary>
        /// Fills a pack in two passes over one collector of non-type pipe, fitting and accessory
        /// elements. The first pass marks owners whose system name equals systemName, ignoring
        /// case, and the second turns each marked owner's connectors into records with host origin,
        /// host axis and key.
        /// </summary>
        private static void FillPackForSystem(InstancePack pack, string systemName, double qStepFeet)
        {
            // 1) 시스템 소속 owner들 수집: 시스템 이름 파라미터 == systemName 기반
            var pipeFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeCurves);
            var fittingFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeFitting);
            var accessoryFilter = new ElementCategoryFilter(BuiltInCategory.OST_PipeAccessory);
            var mepCategories = new LogicalOrFilter(new List<ElementFilter> { pipeFilter, fittingFilter, accessoryFilter });

            var collector = new FilteredElementCollector(pack.Doc)
                .WherePasses(mepCategories)
                .WhereElementIsNotElementType();

            foreach (Element e in collector)
            {
                // Elements whose system name parameter is missing, not a string or empty are
                // skipped.
                string sname = GetSystemNameSafe(e);
                if (string.IsNullOrEmpty(sname)) continue;

                if (sname.Equals(systemName, StringComparison.OrdinalIgnoreCase))
                {
                    // Only true is ever stored, so the presence of an id in the map is what marks
                    // membership.
                    pack.SystemOwnerMap[e.Id.IntegerValue] = true;
                }
            }

            // 2) owner들의 커넥터를 world로 뽑기 + adjacency 구성용 원소 만들기
            foreach (Element owner in collector)
            {
                bool inSystem;
                if (pack.SystemOwnerMap.TryGetValue(owner.Id.IntegerValue, out inSystem))
                {
                    if (inSystem)
                    {
                        var connectors = GetConnectors(owner);

                        for (int ci = 0; ci < connectors.Count; ci++)
                        {
                            Connector c = connectors[ci];

                            // Origins are moved into host coordinates with the full transform and
                            // axes with rotation only, so both are in one frame when packs are
                            // compared.
                            XYZ wp = pack.ToHost.OfPoint(c.Origin);
                            XYZ wa = TransformAxis(pack.ToHost, GetConnectorAxis(c));

                            var rec = new ConnWorldRec
                            {
                                InstanceIndex = pack.InstanceIndex,
                                Doc = pack.Doc,
                                OwnerId = owner.Id,
                                Connector = c,
                                WorldOrigin = wp,
                                WorldAxis = wa,
                                Key = MakeKey(pack.InstanceIndex, owner.Id.IntegerValue, wp, qStepFeet),
                            };

                            pack.Conns.Add(rec);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins each pair of connectors on one pipe fitting that face opposite ways along a common
        /// line, checking every pair. A two-port coupling yields one edge, a fitting with two
        /// straight-through pairs yields two, and an elbow yields none. Owners outside the pipe
        /// fitting category, or not found in the document, are skipped.
        /// </summary>
        private static void AddInternalEdgesForFittings(
            InstancePack ip,
            Dictionary<int, Dictionary<int, List<ConnWorldRec>>> byOwnerByInst,
            Dictionary<ConnWorldKey, HashSet<ConnWorldKey>> adj,
            double inlineOppAngleTolDeg,
            double skewTolFeet)
        {
            if (!byOwnerByInst.TryGetValue(ip.InstanceIndex, out var byOwner)) return;

            foreach (var kv in byOwner)
            {
                int ownerIntId = kv.Key;

                var el = ip.Doc.GetElement(new ElementId(ownerIntId));
                if (el == null) continue;
                if (el.Category == null || el.Category.Id.IntegerValue != (int)BuiltInCategory.OST_PipeFitting) continue;

                var list = kv.Value; // ConnWorldRec list on ONE fitting
                for (int i = 0; i < list.Count; i++)
                {
                    var a = list[i];
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        var b = list[j];
                        if (!IsInlineWorldPair(a, b, inlineOppAngleTolDeg, skewTolFeet)) continue;

                        adj[a.Key].Add(b.Key);
                        adj[b.Key].Add(a.Key);
                    }
                }
            }
        }
        /// <summary>
        /// Joins the two connectors of each curve element that lie farthest apart, treating the
        /// curve as one straight passage. For a plain pipe these are its two ends; on a curve with
        /// more connectors, the other connectors get no internal edge. Curves with fewer than two
        /// collected connectors are skipped.
        /// </summary>
        private static void AddInternalEdgesForCurves(
            InstancePack ip,
            Dictionary<int, Dictionary<int, List<ConnWorldRec>>> byOwnerByInst,
            Dictionary<ConnWorldKey, HashSet<ConnWorldKey>> adj)
        {
            if (!byOwnerByInst.TryGetValue(ip.InstanceIndex, out var byOwner)) return;

            foreach (var kv in byOwner)
            {
                int ownerIntId = kv.Key;
                var el = ip.Doc.GetElement(new ElementId(ownerIntId));
                if (el == null) continue;

                if (!(el is MEPCurve)) continue;

                var list = kv.Value;
                if (list.Count < 2) continue;

                int ai = 0, bi = 1;
                double best = -1.0;

                // With origins at 0, 3 and 10 ft along a pipe, the pair at 0 and 10 (distance 10)
                // wins. The comparison is strictly greater, so on a tie the first pair found is
                // kept.
                for (int i = 0; i < list.Count; i++)
                {
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        double d = list[i].WorldOrigin.DistanceTo(list[j].WorldOrigin);
                        if (d > best) { best = d; ai = i; bi = j; }
                    }
                }

                var A = list[ai].Key;
                var B = list[bi].Key;

                adj[A].Add(B);
                adj[B].Add(A);
            }
        }

        // ------- run tracing -------
        private static List<ConnWorldKey> TraceRun(
            ConnWorldKey start,
            ConnWorldKey neighbor,
            HashSet<ConnWorldKey> breakNodes,
            Dictionary<ConnWorldKey, HashSet<ConnWorldKey>> adj,
            HashSet<EdgeWorld> used)
        {
            // Walks from start through neighbor, at each degree-two node taking the neighbour
            // other than the one just left, and stops at a break node or at an edge already used.
            // The list includes both end nodes, and every edge crossed is added to used. For
            // A(break)-B-C-D(break) the result is [A, B, C, D].
            var run = new List<ConnWorldKey>();
            var prev = start;
            var curr = neighbor;

            run.Add(start);
            used.Add(new EdgeWorld(start, neighbor));

            while (true)
            {
                run.Add(curr);

                HashSet<ConnWorldKey> nbrs;
                // Stopping at a break node makes junctions and ends the boundary nodes that
                // adjacent runs share.
                if (breakNodes.Contains(curr)) break;
                if (!adj.TryGetValue(curr, out nbrs) || nbrs.Count != 2) break;

                ConnWorldKey next = default(ConnWorldKey);
                bool found = false;
                foreach (var nb in nbrs)
                {
                    if (nb.Equals(prev)) continue;
                    next = nb; found = true; break;
                }
                if (!found) break;

                var e = new EdgeWorld(curr, next);
                // A used edge means the walk has reached a part already traced, so the run ends
                // there rather than repeating that part.
                if (used.Contains(e)) break;

                used.Add(e);
                prev = curr;
                curr = next;
            }

            return run;
        }

        private static List<ConnWorldKey> TraceCycle(
            ConnWorldKey start,
            ConnWorldKey neighbor,
            Dictionary<ConnWorldKey, HashSet<ConnWorldKey>> adj,
            HashSet<EdgeWorld> used)
        {
            // Walks a loop of degree-two nodes from start until it comes back to start, marking
            // edges as used. For a loop A-B-C the result is [A, B, C, A], with start appended
            // again so the first and last entries match. If the walk stops on a used edge or on a
            // node whose degree is not two, the list is left open.
            var run = new List<ConnWorldKey>();
            var prev = start;
            var curr = neighbor;

            run.Add(start);
            used.Add(new EdgeWorld(start, neighbor));

            do
            {
                run.Add(curr);

                HashSet<ConnWorldKey> nbrs;
                if (!adj.TryGetValue(curr, out nbrs) || nbrs.Count != 2) break;

                ConnWorldKey next = default(ConnWorldKey);
                foreach (var nb in nbrs)
                {
                    if (nb.Equals(prev)) continue;
                    next = nb; break;
                }

                var e = new EdgeWorld(curr, next);
                if (used.Contains(e)) break;

                used.Add(e);
                prev = curr;
                curr = next;

            } while (!curr.Equals(start));

            if (curr.Equals(start)) run.Add(start);
            return run;
        }

        // ------- helpers -------
        private static string GetSystemNameSafe(Element e)
        {
            // Reads the built-in system name parameter and returns null when it is missing, not
            // stored as a string or empty, so callers need only one null-or-empty check.
            var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            if (p != null && p.StorageType == StorageType.String)
            {
                string s = p.AsString();
                if (!string.IsNullOrEmpty(s)) return s;
            }
            return null;
        }

        private static List<Connector> GetConnectors(Element e)
        {
            // Curve elements expose their connectors directly and family instances expose them
            // through their MEP model. Any other element, or a family instance without an MEP
            // model or connector manager, yields an empty list.
            var list = new List<Connector>();

            var curve = e as MEPCurve;
            if (curve != null)
            {
                foreach (Connector c in curve.ConnectorManager.Connectors) list.Add(c);
                return list;
            }

            var fi = e as FamilyInstance;
            if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
            {
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) list.Add(c);
            }
            return list;
        }

        private static XYZ GetConnectorAxis(Connector c)
        {
            // CoordinateSystem.BasisZ가 연결 방향/축을 주는 케이스가 많음
            var cs = c.CoordinateSystem;
            if (cs != null)
            {
                var bz = cs.BasisZ;
                // A zero-length basis cannot be normalized, so world Z is used instead; either way
                // the result is a unit vector.
                if (!bz.IsZeroLength()) return bz.Normalize();
            }
            return XYZ.BasisZ;
        }

        private static XYZ TransformAxis(Transform t, XYZ v)
        {
            // 축은 translation 무시
            XYZ tv = t.OfVector(v);
            // If the transform collapses the vector, the untransformed axis is returned; otherwise
            // the result is renormalized so a scaling transform still yields a unit axis.
            return tv.IsZeroLength() ? v : tv.Normalize();
        }

        /// <summary>
        /// Each coordinate is quantized separately, so two points share a key only when all three
        /// round to the same step counts.
        /// </summary>
        private static ConnWorldKey MakeKey(int instIdx, int ownerIntId, XYZ worldPoint, double qStepFeet)
            => new ConnWorldKey
            {
                InstanceIndex = instIdx,
                OwnerIntId = ownerIntId,
                Xq = Quantize(worldPoint.X, qStepFeet),
                Yq = Quantize(worldPoint.Y, qStepFeet),
                Zq = Quantize(worldPoint.Z, qStepFeet),
            };

        /// <summary>
        /// Divides by the step and rounds to the nearest whole count. With the default 1e-6 ft
        /// step, x = 1.2345678 gives 1234567.8, which rounds to 1234568. A step whose magnitude is
        /// below 1e-12 is replaced by 1e-6. Math.Round uses banker's rounding here, so a value
        /// exactly halfway rounds to the even count.
        /// </summary>
        private static long Quantize(double v, double step)
        {
            double s = Math.Abs(step) < 1e-12 ? (1.0 / 1000000.0) : step;
            return (long)Math.Round(v / s);
        }

        /// <summary>
        /// Tests whether two connectors face each other along one line. The angle is measured
        /// between a's axis and b's reversed axis, so outward axes pointing exactly opposite give
        /// 0° and perpendicular axes, as on an elbow, give 90°, which fails the default 7.5°. The
        /// skew is the part of b's offset from a that is not along a's axis: with a at the origin
        /// on axis X and b at (2, 0.005, 0), the skew is 0.005 ft, within the default 0.01.
        /// </summary>
        private static bool IsInlineWorldPair(ConnWorldRec a, ConnWorldRec b, double angleTolDeg, double skewTolFeet)
        {
            // anti-parallel by dot(~-1)
            double dot = a.WorldAxis.X * (-b.WorldAxis.X) + a.WorldAxis.Y * (-b.WorldAxis.Y) + a.WorldAxis.Z * (-b.WorldAxis.Z);
            // Clamping stops rounding error from pushing the dot product outside Acos's domain,
            // where it would return NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            double ang = Math.Acos(dot) * 180.0 / Math.PI;
            if (ang > angleTolDeg) return false;

            // skew: vector between origins projected on axis
            var d = a.WorldAxis;
            var v = (b.WorldOrigin - a.WorldOrigin);
            double proj = v.X * d.X + v.Y * d.Y + v.Z * d.Z;
            double skewX = v.X - proj * d.X, skewY = v.Y - proj * d.Y, skewZ = v.Z - proj * d.Z;

            double skew = (new XYZ(skewX, skewY, skewZ)).GetLength();
            // A tolerance of zero or below still allows 1e-9 ft, so exactly collinear pairs pass
            // despite rounding.
            return skew <= Math.Max(skewTolFeet, 1e-9);
        }

        /// <summary>
        /// Writes a readable report of runs to a file, replacing any existing content. For each
        /// connector it lists the owner id, the host position, the distance from the previous
        /// connector, and flags where that distance exceeds warnGapTolFeet or the direction turns
        /// by more than warnAngleTolDeg. A null run list or empty path writes nothing.
        /// </summary>
        public static void LogConnectorRuns(
            Document doc,
            List<List<Connector>> runs,
            string logFilePath,
            string title = null,
            double warnGapTolFeet = 0.01,
            double warnAngleTolDeg = 5.0)
        {
            if (runs == null) return; if (string.IsNullOrEmpty(logFilePath)) return;

            // 폴더 보장
            var dir = Path.GetDirectoryName(logFilePath);
            // The missing folder is created before writing; a bare file name has no folder and
            // skips this step.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder(4096);
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            sb.AppendLine("=== Connector Run Log ===  " + stamp);
            if (!string.IsNullOrEmpty(title)) sb.AppendLine("Title: " + title);
            sb.AppendLine("Run count: " + runs.Count);
            sb.AppendLine();

            for (int r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                if (run == null || run.Count == 0) { sb.AppendLine("RUN #" + r + " (empty)"); sb.AppendLine(); continue; }

                sb.AppendLine("RUN #" + r + "  (connectors: " + run.Count + ")");

                double sum = 0;
                XYZ prev = null, prevDir = null;

                for (int i = 0; i < run.Count; i++)
                {
                    var c = run[i];
                    var p = WorldOrigin(c);

                    // owner id (예외는 호출부에서 방지)
                    sb.Append("  [" + i + "] ");
                    sb.Append("OwnerId=" + (c.Owner != null ? c.Owner.Id.IntegerValue.ToString() : "0"));

                    sb.Append("  P=" + FormatXYZ(p));

                    if (i > 0)
                    {
                        double seg = p.DistanceTo(prev);
                        sum += seg;

                        string warn = string.Empty;
                        if (seg > warnGapTolFeet) warn += "  [GAP! " + seg.ToString("F4", CultureInfo.InvariantCulture) + " ft]";

                        // Turns need two steps to compare: the first step only sets prevDir, and
                        // from the third connector on each step is compared with the one before
                        // it. A step along X followed by a step along Y gives 90°, above the
                        // default 5°, so a TURN flag is added.
                        if (i >= 2 && prevDir != null)
                        {
                            var segDir = p - prev;
                            double ang = AngleBetween(prevDir, segDir);
                            if (ang > warnAngleTolDeg) warn += "  [TURN " + ang.ToString("F2", CultureInfo.InvariantCulture) + "°]";
                            prevDir = segDir;
                        }
                        else
                        {
                            prevDir = p - prev;
                        }

                        if (!string.IsNullOrEmpty(warn)) sb.Append(warn);
                    }
                    sb.AppendLine();
                    prev = p;
                }

                // The total is the sum of step lengths, not the straight distance between Start
                // and End.
                var c0 = run[0]; var cn = run[run.Count - 1];
                sb.AppendLine("  Start=" + FormatXYZ(WorldOrigin(c0)) + "  End=" + FormatXYZ(WorldOrigin(cn)));
                sb.AppendLine("  Total length ≈ " + sum.ToString("F4", CultureInfo.InvariantCulture) + " ft");
                sb.AppendLine();
            }

            // The text is written in a single call at the end, so an exception while building it
            // leaves any previous file untouched; write errors here are not caught and reach the
            // caller.
            File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Returns the angle between two vectors in degrees, from 0 to 180. If either vector is
        /// shorter than 1e-12 the result is 0, so a step between coincident connectors never raises
        /// a turn flag.
        /// </summary>
        private static double AngleBetween(XYZ v1, XYZ v2)
        {
            double len1 = v1.GetLength(), len2 = v2.GetLength();
            if (len1 < 1e-12 || len2 < 1e-12) return 0;
            // 방향으로 정규화 (크기 변동 영향 제거)
            double dot = (v1.X * v2.X + v1.Y * v2.Y + v1.Z * v2.Z) / (len1 * len2);
            if (dot > 1.0) dot = 1.0; if (dot < -1.0) dot = -1.0;
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        // 임시 라인 스타일 가져오기/생성 (LineColor & SetLineWeight)
        private static GraphicsStyle EnsureLineStyle(Document doc, string styleName, Color color, int lineWeight)
        {
            // Finds or creates a subcategory of Lines named styleName, then sets its colour and
            // projection line weight on every call, so a later call with other values also
            // restyles lines already drawn with it. Because it changes the document, it must run
            // inside an open transaction, as it does in DrawRunCenterlines.
            var cats = doc.Settings.Categories;
            var linesCat = cats[BuiltInCategory.OST_Lines];
            CategoryNameMap subs = linesCat.SubCategories;

            Category sub;
            if (subs.Contains(styleName))
            {
                sub = subs[styleName];
            }
            else
            {
                sub = cats.NewSubcategory(linesCat, styleName);
            }
            sub.LineColor = color;

            sub.SetLineWeight(lineWeight, GraphicsStyleType.Projection);

            return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
        }

        /// <summary>
        /// 각 run의 첫 커넥터 ~ 마지막 커넥터를 잇는 직선을 detail curve로 그립니다.
        /// </summary>
        public static IList<ElementId> DrawRunCenterlines(
            Document doc,
            View view,
            List<List<Connector>> runs,
            string styleName = "Temp_RunPreview",
            byte r = 255, byte g = 0, byte b = 255,  // 마젠타 기본
            int lineWeight = 8)
        {
            // Returns the ids of the curves created; null inputs or an empty run list return an
            // empty list without opening a transaction. All curves are created in one transaction
            // that is committed at the end. Runs with fewer than two connectors, or whose first
            // and last positions coincide, are skipped.
            var created = new List<ElementId>();
            if (doc == null || view == null || runs == null || runs.Count == 0) return created;

            using (var tx = new Transaction(doc, "Draw Run Centerlines"))
            {
                tx.Start();

                var color = new Color(r, g, b);
                var gstyle = EnsureLineStyle(doc, styleName, color, lineWeight);

                foreach (var run in runs)
                {
                    if (run == null || run.Count < 2) continue;

                    var start = WorldOrigin(run[0]);
                    var end = WorldOrigin(run[run.Count - 1]);

                    if (start.IsAlmostEqualTo(end)) continue; // 제로길이 방지

                    var bound = Line.CreateBound(start, end);

                    // Plan-type views take view-specific detail curves; every other view type gets
                    // a model curve, which needs a sketch plane that contains the line.
                    var vType = view.ViewType;
                    bool isPlanish = (vType == ViewType.FloorPlan ||
                                      vType == ViewType.CeilingPlan ||
                                      vType == ViewType.EngineeringPlan ||
                                      vType == ViewType.AreaPlan);

                    if (isPlanish)
                    {
                        // 평면 뷰: DetailCurve 사용
                        DetailCurve dc = doc.Create.NewDetailCurve(view, bound);
                        dc.LineStyle = gstyle;
                        created.Add(dc.Id);
                    }
                    else
                    {
                        // 3D 등 non-planar view 대비: ModelCurve + SketchPlane
                        // 임시 평면의 노멀은 (end-start) × Z 로 잡고 start 점을 평면 원점으로 사용
                        XYZ normal = (end - start).CrossProduct(XYZ.BasisZ);
                        if (normal.IsZeroLength()) normal = XYZ.BasisX; // Z와 평행 시 대비

                        // For start (0,0,0) and end (10,0,0), (10,0,0) × Z = (0,-10,0), giving the
                        // vertical plane y = 0 that holds the line. A vertical line has a zero
                        // cross product, and the X normal gives a plane through start that still
                        // contains it. A new sketch plane is created for each such run.
                        Plane plane = Plane.CreateByNormalAndOrigin(normal, start);
                        SketchPlane sp = SketchPlane.Create(doc, plane);

                        ModelCurve mc = doc.Create.NewModelCurve(bound, sp);
                        mc.LineStyle = gstyle;
                        created.Add(mc.Id);
                    }
                }

                tx.Commit();
            }

            return created;
        }

        /// <summary>
        /// 문서 전체에서 스타일명으로 프리뷰 디테일라인을 모두 제거
        /// </summary>
        public static int ClearPreviewByStyle(Document doc, string styleName = "Temp_RunPreview")
        {
            // Deletes every curve element in the document whose line style is the projection
            // graphics style of styleName, across all views. It returns 0 without a transaction
            // when the style does not exist or nothing uses it. The returned count is the length
            // of the list Delete reports, which can include dependent elements removed along with
            // the curves.
            if (doc == null) return 0;

            var linesCat = doc.Settings.Categories[BuiltInCategory.OST_Lines];
            var subs = linesCat.SubCategories;
            if (!subs.Contains(styleName)) return 0;

            var sub = subs[styleName];
            ElementId styleId = sub.GetGraphicsStyle(GraphicsStyleType.Projection).Id;

            var toDelete = new List<ElementId>();
            var curves = new FilteredElementCollector(doc)
                         .OfClass(typeof(CurveElement));

            foreach (var e in curves)
            {
                var ce = e as CurveElement;
                if (ce == null) continue;

                var g = ce.LineStyle as GraphicsStyle;
                if (g == null) continue;

                if (g.Id == styleId)
                    toDelete.Add(ce.Id);
            }
            if (toDelete.Count == 0) return 0;

            int deleted = 0;

            using (var tx = new Transaction(doc, "Clear Run Centerlines"))
            {
                tx.Start();

                // Delete(ICollection<ElementId>) -> 삭제된 ElementId 목록 반환
                ICollection<ElementId> deletedIds = doc.Delete(toDelete);

                tx.Commit();
                deleted = deletedIds != null ? deletedIds.Count : toDelete.Count;
            }

            return deleted;
        }

        /// <summary>
        /// Maps each run to the ids of its connectors' owners, in run order. With collapsing on,
        /// owners [P1, P1, F1, F1, P2] become [P1, F1, P2], while an owner that reappears after
        /// others is listed again. Null connectors and owners are skipped without breaking a
        /// streak, and runs that end up empty are left out, so output positions need not match
        /// input positions.
        /// </summary>
        public static List<List<ElementId>> RunsToOwnerIdLists(
            List<List<Connector>> runs,
            bool collapseConsecutiveDuplicates = true)
        {
            var result = new List<List<ElementId>>();
            if (runs == null) return result;

            for (int r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                if (run == null || run.Count == 0) continue;

                var list = new List<ElementId>();
                ElementId last = null;
                bool haveLast = false;

                for (int i = 0; i < run.Count; i++)
                {
                    var c = run[i];
                    if (c == null || c.Owner == null) continue;

                    var id = c.Owner.Id;
                    if (collapseConsecutiveDuplicates && haveLast && id.IntegerValue == last.IntegerValue)
                        continue;

                    list.Add(id);
                    last = id;
                    haveLast = true;
                }

                if (list.Count > 0)
                    result.Add(list);
            }

            return result;
        }

        // 디버깅용 로그
        public static void LogOwnerIdRuns(
            List<List<ElementId>> ownerRuns,
            string logFilePath,
            string title = null)
        {
            // Writes one bracketed list of integer ids per run, replacing the file's content;
            // write errors are not caught.
            if (ownerRuns == null || string.IsNullOrEmpty(logFilePath)) return;

            var dir = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder(2048);
            if (!string.IsNullOrEmpty(title))
                sb.AppendLine("=== OwnerId Runs: " + title + " ===");
            else
                sb.AppendLine("=== OwnerId Runs ===");

            sb.AppendLine("RunCount=" + ownerRuns.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();

            for (int r = 0; r < ownerRuns.Count; r++)
            {
                var ids = ownerRuns[r];
                sb.Append("RUN #").Append(r.ToString(CultureInfo.InvariantCulture)).Append("  [");
                for (int i = 0; i < ids.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ids[i].IntegerValue.ToString(CultureInfo.InvariantCulture));
                }
                sb.AppendLine("]");
            }

            File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
        }

        // Run별 OwnerId를 고유값으로 중복 제거 (순서 유지)
        // 입력: List<List<ElementId>> ownerRuns   (RunsToOwnerIdLists 결과 권장)
        // 출력: 고유값만 남긴 List<List<ElementId>>
        public static List<List<ElementId>> UniqueOwnerIdsPerRun(List<List<ElementId>> ownerRuns)
        {
            var result = new List<List<ElementId>>();
            if (ownerRuns == null) return result;

            for (int r = 0; r < ownerRuns.Count; r++)
            {
                var ids = ownerRuns[r];
                // A null run becomes an empty list rather than being dropped, so result positions
                // line up with the input. The first occurrence wins: [P1, F1, P1, P2] gives [P1,
                // F1, P2].
                if (ids == null) { result.Add(new List<ElementId>()); continue; }

                var unique = new List<ElementId>();
                var seen = new HashSet<int>(); // ElementId.IntegerValue 기준

                for (int i = 0; i < ids.Count; i++)
                {
                    var id = ids[i];
                    int key = id.IntegerValue;
                    if (seen.Contains(key)) continue;

                    seen.Add(key);
                    unique.Add(id);
                }

                result.Add(unique);
            }

            return result;
        }

        // 디버깅용 로그
        // 고유 처리된 OwnerId 배열을 한 줄로 로그
        public static void LogUniqueOwnerIdsGlobal(List<ElementId> uniques, string logFilePath, string title = null)
        {
            // Writes the count and a single comma-separated line of ids, replacing the file; a
            // null list or empty path writes nothing.
            if (uniques == null || string.IsNullOrEmpty(logFilePath)) return;

            var dir = Path.GetDirectoryName(logFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder(1024);
            sb.AppendLine(string.IsNullOrEmpty(title)
                ? "=== Unique OwnerIds (Global) ==="
                : "=== Unique OwnerIds (Global): " + title + " ===");

            sb.AppendLine("Count=" + uniques.Count.ToString(CultureInfo.InvariantCulture));
            sb.Append("[");
            for (int i = 0; i < uniques.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(uniques[i].IntegerValue.ToString(CultureInfo.InvariantCulture));
            }
            sb.AppendLine("]");

            File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
        }

        // 1) 양끝의 "전체가 Fitting인" 구간만 제거
        public static List<List<Connector>> TrimRunsEndsNotFitting(
            List<List<Connector>> runs,
            int minConnectorCount = 2,
            string logFilePath = null)
        {
            // Drops leading and trailing connectors whose owner is a pipe fitting, keeps the
            // middle when it still has at least minConnectorCount connectors, and can log one line
            // per run. Owners [F, F, P, P, F] give start 2, end 3, kept 2 and trimEnd 1. If every
            // owner is a fitting, start passes the last index, the second loop never runs, kept is
            // 0 and the logged trimEnd is 0.
            var trimmed = new List<List<Connector>>();
            if (runs == null) return trimmed;

            StringBuilder sb = null;
            if (!string.IsNullOrEmpty(logFilePath))
            {
                sb = new StringBuilder();
                sb.AppendLine("=== TrimRunsEndsNotFitting ===");
                sb.AppendLine("MinConnectorCount = " + minConnectorCount.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("InputRunCount = " + runs.Count.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
            }

            for (int r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                if (run == null || run.Count == 0)
                {
                    if (sb != null) sb.AppendLine("RUN #" + r.ToString(CultureInfo.InvariantCulture) + " : empty → skipped");
                    continue;
                }

                int origCnt = run.Count;
                int start = 0, end = origCnt - 1;

                while (start <= end && IsOwnerPipeFitting(run[start])) start++;
                while (end >= start && IsOwnerPipeFitting(run[end])) end--;

                int kept = (end >= start) ? (end - start + 1) : 0;

                if (sb != null)
                {
                    sb.Append("RUN #").Append(r.ToString(CultureInfo.InvariantCulture))
                      .Append("  orig=").Append(origCnt.ToString(CultureInfo.InvariantCulture))
                      .Append("  trimStart=").Append(start.ToString(CultureInfo.InvariantCulture))
                      .Append("  trimEnd=").Append((origCnt - 1 - end >= 0 ? origCnt - 1 - end : 0).ToString(CultureInfo.InvariantCulture))
                      .Append("  kept=").Append(kept.ToString(CultureInfo.InvariantCulture));
                }

                if (kept >= minConnectorCount)
                {
                    var r2 = new List<Connector>(kept);
                    for (int i = start; i <= end; i++) r2.Add(run[i]);
                    trimmed.Add(r2);
                    if (sb != null) sb.AppendLine("  → kept");
                }
                else
                {
                    if (sb != null) sb.AppendLine("  → dropped (below minConnectorCount)");
                }
            }

            if (sb != null)
            {
                sb.AppendLine();
                sb.AppendLine("OutputRunCount = " + trimmed.Count.ToString(CultureInfo.InvariantCulture));
                // A failed log write is swallowed, so trimming still returns its result.
                try
                {
                    var dir = Path.GetDirectoryName(logFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
                }
                catch { /* ignore */ }
            }

            return trimmed;
        }

        // 2) "파이프 커넥터의 오너는 파이프여야 한다" 규칙으로 양끝을 파이프 경계로 잘라냄
        //    (OST_PipeCurves 오너). 파이프 경계가 없으면 제외.
        public static List<List<Connector>> TrimRunsToPipeEnds(
            List<List<Connector>> runs,
            string logFilePath = null)
        {
            // Cuts each run to the span from its first to its last pipe-owned connector and drops
            // everything outside it. A two-connector span is kept only when both connectors belong
            // to the same pipe, so one pipe's two ends pass but touching ends of two different
            // pipes do not. Longer spans need only pipe-owned ends, which the two loops already
            // guarantee. A run with no pipe connector gives kept 0 and is dropped.
            var trimmed = new List<List<Connector>>();
            if (runs == null) return trimmed;

            // 로그 헤더
            StringBuilder sb = null;
            if (!string.IsNullOrEmpty(logFilePath))
            {
                sb = new StringBuilder();
                sb.AppendLine("=== TrimRunsToPipeEnds ===");
                sb.AppendLine("InputRunCount = " + runs.Count.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
            }

            for (int r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                if (run == null || run.Count == 0)
                {
                    if (sb != null) sb.AppendLine("RUN #" + r.ToString(CultureInfo.InvariantCulture) + " : empty → skipped");
                    continue;
                }

                int origCnt = run.Count;
                int start = 0, end = origCnt - 1;

                // 앞쪽: 첫 파이프 커넥터까지 건너뛰기
                while (start <= end && !IsOwnerPipe(run[start])) start++;
                // 뒤쪽: 마지막 파이프 커넥터까지 백스텝
                while (end >= start && !IsOwnerPipe(run[end])) end--;

                int kept = (end >= start) ? (end - start + 1) : 0;

                // 유효성: 최소 2개 커넥터 & 파이프 경계를 양끝에 확보
                bool valid = false;
                // Owners [F, P1, P1, F] give range [1..2], kept 2 on the same pipe, so the run is
                // kept; [F, P1, F] gives kept 1 and is dropped.
                if (kept >= 2)
                {
                    if (kept == 2)
                    {
                        var c1 = run[start]; var c2 = run[end];
                        valid = IsOwnerPipe(c1) && IsOwnerPipe(c2)
                                && c1.Owner != null && c2.Owner != null
                                && c1.Owner.Id.IntegerValue == c2.Owner.Id.IntegerValue;
                    }
                    else
                    {
                        valid = IsOwnerPipe(run[start]) && IsOwnerPipe(run[end]);
                    }
                }

                if (sb != null)
                {
                    sb.Append("RUN #").Append(r.ToString(CultureInfo.InvariantCulture))
                      .Append("  orig=").Append(origCnt.ToString(CultureInfo.InvariantCulture))
                      .Append("  kept=").Append(kept.ToString(CultureInfo.InvariantCulture))
                      .Append("  range=[")
                      .Append(start.ToString(CultureInfo.InvariantCulture)).Append("..")
                      .Append(end.ToString(CultureInfo.InvariantCulture)).Append("]")
                      .Append(valid ? "  → kept" : "  → dropped")
                      .AppendLine();
                }

                if (valid)
                {
                    var r2 = new List<Connector>(kept);
                    for (int i = start; i <= end; i++) r2.Add(run[i]);
                    trimmed.Add(r2);
                }
            }

            if (sb != null)
            {
                sb.AppendLine();
                sb.AppendLine("OutputRunCount = " + trimmed.Count.ToString(CultureInfo.InvariantCulture));
                // As in the other trim step, a failed log write does not affect the returned runs.
                try
                {
                    var dir = Path.GetDirectoryName(logFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
                }
                catch { /* ignore */ }
            }

            return trimmed;
        }

        // ---- helpers ----

        // 파이프피팅 판별 (오너/카테고리가 없으면 피팅으로 취급)
        private static bool IsOwnerPipeFitting(Connector c)
        {
            // Because missing data counts as a fitting, TrimRunsEndsNotFitting also strips end
            // connectors whose owner or category cannot be read.
            if (c == null) return true;
            var owner = c.Owner;
            if (owner == null) return true;
            if (owner.Category == null) return true;
            return owner.Category.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting;
        }

        // PipeFitting 요소 판별
        private static bool IsPipeFittingElement(Element e)
        {
            // The same category test as IsOwnerPipeFitting, applied to an element; here missing
            // data counts as not a fitting.
            if (e == null) return false;
            var cat = e.Category;
            if (cat == null) return false;
            return cat.Id.IntegerValue == (int)BuiltInCategory.OST_PipeFitting;
        }

        // 오너가 파이프(OST_PipeCurves=-2008044, MEPCurve)인지
        private static bool IsOwnerPipe(Connector c)
        {
            // Both checks must pass: the owner must be a curve element and must be in the pipe
            // category, so other curve elements such as ducts fail.
            if (c == null) return false;
            var owner = c.Owner;
            if (owner == null) return false;
            if (!(owner is MEPCurve)) return false; // 파이프(커브) 타입인지
            var cat = owner.Category;
            return cat != null && cat.Id.IntegerValue == (int)BuiltInCategory.OST_PipeCurves;
        }

        private static bool IsPipeElement(Element e)
        {
            // Element form of IsOwnerPipe; null returns false.
            if (e == null) return false;
            if (!(e is MEPCurve)) return false;
            var cat = e.Category;
            return cat != null && cat.Id.IntegerValue == (int)BuiltInCategory.OST_PipeCurves;
        }

        // 트림된 run들(List<List<Connector>>)에 대해 "첫 커넥터 → 마지막 커넥터" 직선을 생성
        public static List<Line> BuildEndToEndLinesForTrimmedRuns(
            List<List<Connector>> trimmedRuns,
            bool skipZeroLength = true)
        {
            // Builds one straight line per run from its first to its last connector position, read
            // through WorldOrigin. Runs that are null, shorter than two, or zero-length while
            // skipZeroLength is set are left out, so line positions need not match run positions;
            // the map builders below pair lines with runs by endpoints rather than by index.
            var lines = new List<Line>();
            if (trimmedRuns == null) return lines;

            for (int r = 0; r < trimmedRuns.Count; r++)
            {
                var run = trimmedRuns[r];
                if (run == null || run.Count < 2) continue;

                var start = WorldOrigin(run[0]);
                var end = WorldOrigin(run[run.Count - 1]);

                if (skipZeroLength && start.IsAlmostEqualTo(end)) continue;

                lines.Add(Line.CreateBound(start, end));
            }

            return lines;
        }

        // 디버깅용 로그
        public static void LogEndToEndLinesForTrimmedRuns(
            List<List<Connector>> trimmedRuns,
            string logFilePath)
        {
            // Reports each run's end-to-end segment with its length to three decimals and a
            // zero-length flag, without building lines. A null path or run list writes nothing,
            // and write errors are ignored.
            if (trimmedRuns == null || string.IsNullOrEmpty(logFilePath)) return;

            var sb = new StringBuilder(2048);
            sb.AppendLine("=== End-to-End Lines (Trimmed Runs) ===");
            sb.AppendLine("RunCount=" + trimmedRuns.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();

            for (int r = 0; r < trimmedRuns.Count; r++)
            {
                var run = trimmedRuns[r];
                if (run == null || run.Count < 2)
                {
                    sb.AppendLine("RUN #" + r.ToString(CultureInfo.InvariantCulture) + " : <skip> (count<2)");
                    continue;
                }

                var start = WorldOrigin(run[0]);
                var end = WorldOrigin(run[run.Count - 1]);
                double len = start.DistanceTo(end);

                sb.Append("RUN #").Append(r.ToString(CultureInfo.InvariantCulture))
                  .Append("  start=").Append(FormatXYZ(start))
                  .Append("  end=").Append(FormatXYZ(end))
                  .Append("  len≈").Append(len.ToString("F3", CultureInfo.InvariantCulture)).Append(" ft");

                if (start.IsAlmostEqualTo(end)) sb.Append("  [zero-length]");
                sb.AppendLine();
            }

            try
            {
                var dir = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(logFilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { /* 로깅 실패는 무시 */ }
        }

        /// <summary>
        /// (1.23456, 0, -2) formats as (1.235,0.000,-2.000); the invariant culture always gives a
        /// dot as the decimal mark.
        /// </summary>
        public static string FormatXYZ(XYZ p)
            => "(" + p.X.ToString("F3", CultureInfo.InvariantCulture) + ","
                   + p.Y.ToString("F3", CultureInfo.InvariantCulture) + ","
                   + p.Z.ToString("F3", CultureInfo.InvariantCulture) + ")";

        // -----------------------------------------------------------------------------
        // 1) End-to-End Lines(Line)별로 OwnerId 리스트를 매핑한다
        //    - runs: trimmedRuns
        //    - endToEnd: BuildEndToEndLinesForTrimmedRuns(trimmed) 결과
        //    - tol: 끝점 일치 허용 오차(ft)
        //    - collapseConsecutiveDuplicates: Fitting이 이웃으로 연속될 때 하나로 접기
        // 반환: Dictionary<Line, List<ElementId>>
        // 에러: 문서 접근 안 함(ElementId만 수집)
        // -----------------------------------------------------------------------------
        public static Dictionary<Line, List<ElementId>> BuildLineOwnerMap_ByEndpointMatch(
            List<Line> endToEndLines,
            List<List<Connector>> trimmedRuns,
            double endpointTolFeet = 1e-6,
            bool collapseConsecutiveDuplicates = true)
        {
            // Pairs each run with the first line whose ends match the run's first and last
            // positions within endpointTolFeet, in either direction. Lines built from the same
            // runs by BuildEndToEndLinesForTrimmedRuns match at distance 0, so the default 1e-6 ft
            // is enough.
            var map = new Dictionary<Line, List<ElementId>>();
            if (endToEndLines == null || trimmedRuns == null) return map;

            // 사전 계산: 각 라인의 양 끝점
            var lineEnds = new List<Tuple<XYZ, XYZ, Line>>(endToEndLines.Count);
            for (int i = 0; i < endToEndLines.Count; i++)
            {
                var ln = endToEndLines[i];
                if (ln == null) continue;
                var p0 = ln.GetEndPoint(0);
                var p1 = ln.GetEndPoint(1);
                lineEnds.Add(Tuple.Create(p0, p1, ln));
            }

            // 각 트림 run -> 시작/끝 좌표 -> 매칭되는 Line 찾기
            for (int r = 0; r < trimmedRuns.Count; r++)
            {
                var run = trimmedRuns[r];
                if (run == null || run.Count < 2) continue;

                XYZ s = WorldOrigin(run[0]);
                XYZ e = WorldOrigin(run[run.Count - 1]);
                if (s.IsAlmostEqualTo(e)) continue; // 제로길이 런 방지

                Line hit = null;

                // 매칭: (s≈p0 && e≈p1) || (s≈p1 && e≈p0)
                for (int i = 0; i < lineEnds.Count; i++)
                {
                    var p0 = lineEnds[i].Item1;
                    var p1 = lineEnds[i].Item2;

                    bool same = (s.DistanceTo(p0) <= endpointTolFeet && e.DistanceTo(p1) <= endpointTolFeet);
                    bool swap = (s.DistanceTo(p1) <= endpointTolFeet && e.DistanceTo(p0) <= endpointTolFeet);

                    if (same || swap)
                    {
                        hit = lineEnds[i].Item3;
                        break;
                    }
                }
                // Runs with no matching line, including zero-length ones, add nothing to the map.
                if (hit == null) continue;

                // 이 run의 Owner Id들을 구성
                var ownerIds = new List<ElementId>();
                ElementId last = null;
                bool haveLast = false;

                for (int i = 0; i < run.Count; i++)
                {
                    var c = run[i];
                    if (c == null || c.Owner == null) continue;

                    var id = c.Owner.Id;
                    if (collapseConsecutiveDuplicates && haveLast && id.IntegerValue == last.IntegerValue)
                        continue;

                    ownerIds.Add(id);
                    last = id;
                    haveLast = true;
                }

                // The first run's list is stored as it is and later matches are appended to it.
                // Collapsing works per run, so the seam between two appended runs can repeat an
                // id.
                if (!map.TryGetValue(hit, out var existing))
                    map[hit] = ownerIds;
                else
                    existing.AddRange(ownerIds);
            }

            return map;
        }

        // -----------------------------------------------------------------------------
        // 2) 매핑 후 수평만 남기기(Z 변화 허용치 내)
        //    - map: 입력 (Line -> OwnerIds)
        //    - maxSlopePercent 예: 1.0 = 1%
        // -----------------------------------------------------------------------------
        public static Dictionary<Line, List<ElementId>> FilterHorizontalLinesFromMap(
            Dictionary<Line, List<ElementId>> lineToOwnerIds,
            double maxSlopePercent = 1.0,
            double planLengthTolFeet = 1e-8)
        {
            // Keeps lines whose rise over plan length is within maxSlopePercent. From (0,0,0) to
            // (10,0,0.05), a plan length of 10 and a rise of 0.05 give 0.5%, which is kept under
            // the default 1%. Vertical or nearly vertical lines, with plan length at or below
            // planLengthTolFeet, are dropped. The id lists are shared with the input map, not
            // copied.
            var result = new Dictionary<Line, List<ElementId>>();
            if (lineToOwnerIds == null || lineToOwnerIds.Count == 0) return result;

            foreach (var kv in lineToOwnerIds)
            {
                var ln = kv.Key;
                if (ln == null) continue;

                var p0 = ln.GetEndPoint(0);
                var p1 = ln.GetEndPoint(1);

                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double dz = Math.Abs(p1.Z - p0.Z);

                double planLen = Math.Sqrt(dx * dx + dy * dy);
                // 평면 길이가 너무 작으면 기울기 정의가 애매하니 스킵
                if (planLen <= planLengthTolFeet) continue;

                // 기울기(%) = dz / planLen * 100
                double slopePercent = (dz / planLen) * 100.0;

                if (slopePercent <= maxSlopePercent)
                    result[ln] = kv.Value;
            }

            return result;
        }

        // ========================================================
        // DOC-AWARE 매칭 & OwnerLocator
        // ========================================================

        // Host(메인) 또는 링크 문서를 식별하기 위한 경량 키
        public sealed class OwnerLocator
        {
            /// <summary>
            /// Holds enough to find an owner again without keeping the Element: its id and UniqueId
            /// in its own document, that document's title and, for link owners, a link instance id
            /// in the host.
            /// </summary>
            public bool IsHost;                 // host(true) / link(false)
            public ElementId ElementId;         // 식별 필요시(호스트)
            public string UniqueId;             // 식별 필요시(링크는 UniqueId 사용)
            public string DocTitle;             // 대체 식별
            public ElementId LinkInstanceId;    // 링크일 때만 유효
        }

        // 트림된 run(커넥터들)의 각 커넥터 Owner를 {문서,요소ID/UID}로 묶어 반환
        // 러너는 '첫 커넥터 오너' 노드에 부착하면 됨.
        public static Dictionary<Line, List<MechanicalHangers.OwnerLocator>> BuildLineOwnerMap_DocAwareByEndpointMatch(
            Autodesk.Revit.DB.Document hostDoc,
            List<Line> endToEndLines,
            List<List<Autodesk.Revit.DB.Connector>> trimmedRuns,
            double endpointTolFeet = 1e-6,
            bool uniquePerLine = true,
            bool collapseConsecutiveDuplicates = true)
        {
            // Matches runs to lines by endpoints in the same way as
            // BuildLineOwnerMap_ByEndpointMatch, but records one locator per owner instead of an
            // id. Owners are compared by UniqueId: consecutive repeats are collapsed, and with
            // uniquePerLine a UniqueId already seen earlier in the same run is skipped. That set
            // is kept per run, so two runs merged into one line can still share owners.
            var map = new Dictionary<Line, List<MechanicalHangers.OwnerLocator>>();
            if (hostDoc == null || endToEndLines == null || trimmedRuns == null) return map;

            // 1) 링크 문서 리스트 & 문서→링크 인스턴스 인덱스
            var docIndex = BuildLinkDocIndex(hostDoc);

            // 2) 사전 계산: 각 라인의 양 끝점
            var lineEnds = new List<System.Tuple<XYZ, XYZ, Line>>(endToEndLines.Count);
            for (int i = 0; i < endToEndLines.Count; i++)
            {
                var ln = endToEndLines[i];
                if (ln == null) continue;
                lineEnds.Add(System.Tuple.Create(ln.GetEndPoint(0), ln.GetEndPoint(1), ln));
            }

            // 3) 각 trimmed run → 끝점 매칭 → owner locator들 구성
            for (int r = 0; r < trimmedRuns.Count; r++)
            {
                var run = trimmedRuns[r];
                if (run == null || run.Count < 2) continue;

                var s = WorldOrigin(run[0]);
                var e = WorldOrigin(run[run.Count - 1]);
                if (s.IsAlmostEqualTo(e)) continue;

                Line hit = null;
                for (int i = 0; i < lineEnds.Count; i++)
                {
                    var p0 = lineEnds[i].Item1;
                    var p1 = lineEnds[i].Item2;
                    bool same = (s.DistanceTo(p0) <= endpointTolFeet && e.DistanceTo(p1) <= endpointTolFeet);
                    bool swap = (s.DistanceTo(p1) <= endpointTolFeet && e.DistanceTo(p0) <= endpointTolFeet);
                    if (same || swap) { hit = lineEnds[i].Item3; break; }
                }
                if (hit == null) continue;

                var list = new List<MechanicalHangers.OwnerLocator>();
                var seenUid = uniquePerLine ? new HashSet<string>(StringComparer.Ordinal) : null;

                string lastUid = null;

                for (int i = 0; i < run.Count; i++)
                {
                    var owner = run[i]?.Owner;
                    if (owner == null) continue;

                    string uid = owner.UniqueId; // 원소 유일 식별 (문서별)  
                    if (collapseConsecutiveDuplicates && lastUid != null && uid == lastUid) continue;
                    if (uniquePerLine && seenUid.Contains(uid)) continue;

                    if (uniquePerLine) seenUid.Add(uid);

                    // A link owner gets the first loaded instance of its document as
                    // LinkInstanceId; when none is found it stays InvalidElementId, and
                    // ResolveOwner then falls back to matching the title.
                    bool isHost = owner.Document.Equals(hostDoc);
                    ElementId linkInst = ElementId.InvalidElementId;
                    if (!isHost)
                    {
                        // 호스트 문서에서 이 링크 문서에 해당하는 링크 인스턴스들을 찾아 대표 하나 선택
                        if (docIndex.TryGetValue(owner.Document, out var insts) && insts != null && insts.Count > 0)
                            linkInst = insts[0].Id; // 여러 개일 수 있으나, 같은 문서를 여러 인스턴스로 넣은 경우는 드묾
                    }

                    var loc = new MechanicalHangers.OwnerLocator
                    {
                        IsHost = isHost,
                        ElementId = owner.Id,
                        UniqueId = uid,
                        DocTitle = owner.Document?.Title ?? string.Empty,
                        LinkInstanceId = linkInst
                    };

                    list.Add(loc);
                    lastUid = uid;
                }

                // 라인별 합치기
                if (list.Count == 0) continue;
                if (!map.TryGetValue(hit, out var existing))
                    map[hit] = list;
                else
                    existing.AddRange(list);
            }

            return map;
        }

        // OwnerLocator → 실제 Element로 복원
        public static Autodesk.Revit.DB.Element ResolveOwner(Autodesk.Revit.DB.Document hostDoc, MechanicalHangers.OwnerLocator ol)
        {
            // Finds the element in up to three steps: in the host by UniqueId, then by ElementId;
            // for a link owner, through the stored link instance's loaded document; otherwise by
            // comparing loaded link document titles without regard to case and returning the first
            // hit. When the stored instance's document is loaded, its lookup result is returned
            // even if null, and the title search is not tried.
            if (hostDoc == null || ol == null) return null;

            // 1) 호스트
            if (ol.IsHost)
            {
                var e = hostDoc.GetElement(ol.UniqueId);
                if (e == null) e = hostDoc.GetElement(ol.ElementId);
                return e;
            }

            // 2) 링크: 저장했던 LinkInstanceId로 바로 시도
            if (ol.LinkInstanceId != ElementId.InvalidElementId)
            {
                var linst = hostDoc.GetElement(ol.LinkInstanceId) as RevitLinkInstance;
                var ldoc = linst?.GetLinkDocument();
                if (ldoc != null)
                {
                    var e = ldoc.GetElement(ol.UniqueId);
                    if (e == null) e = ldoc.GetElement(ol.ElementId);
                    return e;
                }
            }

            // 3) 대안: 제목으로 링크 문서 찾아서 시도
            var idx = BuildLinkDocIndex(hostDoc);
            foreach (var pair in idx)
            {
                var ldoc = pair.Key;
                if (string.Equals(ldoc.Title, ol.DocTitle, StringComparison.OrdinalIgnoreCase))
                {
                    var e = ldoc.GetElement(ol.UniqueId);
                    if (e == null) e = ldoc.GetElement(ol.ElementId);
                    if (e != null) return e;
                }
            }

            return null; // 못 찾음
        }

        private static Dictionary<Autodesk.Revit.DB.Document, List<RevitLinkInstance>> BuildLinkDocIndex(Autodesk.Revit.DB.Document hostDoc)
        {
            // Groups loaded link instances by the Document they return; instances whose document
            // is not loaded are skipped, and instances that return the same document are listed
            // under one key.
            var result = new Dictionary<Autodesk.Revit.DB.Document, List<RevitLinkInstance>>();
            var instances = new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
            foreach (var inst in instances)
            {
                var ldoc = inst.GetLinkDocument();
                if (ldoc == null) continue;
                if (!result.TryGetValue(ldoc, out var list))
                {
                    list = new List<RevitLinkInstance>();
                    result[ldoc] = list;
                }
                list.Add(inst);
            }
            return result;
        }
    }
}
