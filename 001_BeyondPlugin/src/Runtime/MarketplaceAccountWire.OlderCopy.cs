/*
 * Converts between the account marketplace's JSON wire format and the plugin's typed requests,
 * tickets, claims and state snapshots, and rejects anything outside a strict shape. Each reader
 * runs the bytes through Parse, then pins the exact property set with Fields, then checks each
 * value with the typed helpers. Each reader then applies cross-field rules before it builds an
 * object, and any failure throws the shared InvalidDataException. Writers validate their request
 * first and emit compact JSON. Descriptor, ClaimId and the listing-id derivation in ValidateTicket
 * recompute hashes that the server's tickets must reproduce exactly.
 */
using System; using System.Text; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System.Collections.Generic; using System.Linq; using Beyond.Plugin.Integration;
namespace Beyond.Plugin.Runtime{
/// <summary>
/// Byte ceiling for most parsed responses and for every outgoing begin body; claim and begin
/// parsing use 81920 instead, and preparation fences use 4096.
/// </summary>
internal static class MarketplaceAccountWire{internal const int MaximumBeginBytes=65536;
internal sealed class Capabilities{internal string Generation{get;}internal bool AuthenticationConfigured{get;}internal bool NativeTransfersEnabled{get;}internal bool CatalogueReady{get;}internal Capabilities(string generation,bool authentication,bool native,bool catalogue){Generation=generation;AuthenticationConfigured=authentication;NativeTransfersEnabled=native;CatalogueReady=catalogue;}}
/// <summary>
/// The numeric fields have a range of a single value, so maximumPageSize must be exactly 20 and
/// maximumPrice exactly 100000000; only generation and the three flags vary.
/// </summary>
internal static Capabilities ReadCapabilities(byte[] bytes){var row=Fields(Parse(bytes,MaximumBeginBytes),"protocol","domain","ownership","ticketVersion","generation","authenticationConfigured","nativeTransfersEnabled","catalogueReady","maximumPageSize","maximumPrice");if(Text(row,"protocol",32)!="beyond-market/2"||Text(row,"domain",40)!="beyond-account-transfer/1"||Text(row,"ownership",24)!="steam-account"||Number(row,"ticketVersion",1,1)!=1||Number(row,"maximumPageSize",20,20)!=20||Number(row,"maximumPrice",100000000,100000000)!=100000000)throw Invalid();return new Capabilities(Id(row,"generation"),Bool(row,"authenticationConfigured"),Bool(row,"nativeTransfersEnabled"),Bool(row,"catalogueReady"));}
/// <summary>
/// Enforces phase and revision pairing: CancelListing is only valid Committed at revision 1 with a
/// result and no checkpoint. Other kinds in Committed need revision 3, in Released revision 2 or 3,
/// and both need checkpoint and result. Deciding needs revision 1, any other open phase revision 2,
/// and neither may have a checkpoint or result.
/// </summary>
private static MarketplaceAccountTransfer Transfer(JObject row){Fields(row,"id","sequence","revision","kind","phase","actor","listingId","listingRevision","claimId","coins","price","payloadDigest","descriptorHash","nativeCheckpointHash","result");var kind=EnumValue<MarketplaceAccountKind>(row,"kind");var phase=EnumValue<MarketplaceAccountPhase>(row,"phase");var revision=Number(row,"revision",1,3);var checkpoint=OptionalDigest(row,"nativeCheckpointHash");var result=row["result"]==null||row["result"].Type==JTokenType.Null?null:Result(Object(row,"result"));var terminal=phase==MarketplaceAccountPhase.Released||phase==MarketplaceAccountPhase.Committed;if(kind==MarketplaceAccountKind.CancelListing?phase!=MarketplaceAccountPhase.Committed||revision!=1||checkpoint!=null||result==null:terminal?revision!=(phase==MarketplaceAccountPhase.Committed?3:revision)||revision<2||checkpoint==null||result==null:(phase==MarketplaceAccountPhase.Deciding?revision!=1:revision!=2)||checkpoint!=null||result!=null)throw Invalid();
// Only CollectClaim carries a claim id; only DepositItem has a price, at least 1; DebitCoins needs
// at least 1 coin, CollectClaim takes any 0..100000000, and the other kinds must have 0.
var claimId=OptionalId(row,"claimId");var coins=(int)Number(row,"coins",0,100000000);var price=(int)Number(row,"price",0,100000000);if((kind==MarketplaceAccountKind.CollectClaim?claimId==null:claimId!=null)||(kind==MarketplaceAccountKind.DepositItem?price<1:price!=0)||(kind==MarketplaceAccountKind.CollectClaim?false:kind==MarketplaceAccountKind.DebitCoins?coins<1:coins!=0))throw Invalid();
// The result is cross-checked only after the ticket exists, because ValidateTerminal derives its
// expectations from the ticket's kind, phase, listing and claim.
var ticket=new MarketplaceAccountTransfer(Id(row,"id"),Number(row,"sequence",1,long.MaxValue-5),revision,kind,phase,Actor(Object(row,"actor")),Id(row,"listingId"),Number(row,"listingRevision",1,long.MaxValue-5),claimId,coins,price,Digest(row,"payloadDigest"),Digest(row,"descriptorHash"),checkpoint,result);if(result!=null)ValidateTerminal(ticket,result);return ticket;}
/// <summary>
/// Worked case: a committed DepositItem with listingRevision 1 must report success, code
/// listing_active, the same listing id, revision 2 and no claim. A committed DebitCoins must name
/// the BuyerItem claim derived from its listing. A CancelListing keeps the listing revision
/// unchanged and names the SellerReturn claim.
/// </summary>
private static void ValidateTerminal(MarketplaceAccountTransfer ticket,MarketplaceTradeResult result){var released=ticket.Phase==MarketplaceAccountPhase.Released;var expected=released?(ticket.Kind==MarketplaceAccountKind.DepositItem?"deposit_abandoned":ticket.Kind==MarketplaceAccountKind.DebitCoins?"reservation_released":"claim_released"):(ticket.Kind==MarketplaceAccountKind.DepositItem?"listing_active":ticket.Kind==MarketplaceAccountKind.DebitCoins?"sale_committed":ticket.Kind==MarketplaceAccountKind.CollectClaim?"claim_acknowledged":"return_required");var successor=ticket.Kind==MarketplaceAccountKind.CollectClaim?ticket.ClaimId:ticket.Kind==MarketplaceAccountKind.CancelListing?ClaimId(ticket.ListingId,MarketplaceTradeClaimKind.SellerReturn):ticket.Kind==MarketplaceAccountKind.DebitCoins&&!released?ClaimId(ticket.ListingId,MarketplaceTradeClaimKind.BuyerItem):null;var revision=ticket.ListingRevision+(ticket.Kind==MarketplaceAccountKind.CancelListing||(released&&ticket.Kind==MarketplaceAccountKind.CollectClaim)?0:1);if(!result.Success||result.Code!=expected||result.ListingId!=ticket.ListingId||result.Revision!=revision||result.ClaimId!=successor)throw Invalid();}
/// <summary>
/// Claims are validated in detail form, which requires an item property. The copy handed on drops
/// listingRevision and collectorTicketId, and the top-level revision is renamed lastSequence.
/// Transfers are parsed only to validate them and are not forwarded.
/// </summary>
internal static MarketplaceWire.DisplayPage ReadOverview(byte[] bytes,MarketplaceTab tab,string cursor,MarketplaceQuery query,int limit){var row=Fields(Parse(bytes,MaximumBeginBytes),"revision","listings","reservations","claims","transfers");var sequence=Number(row,"revision",0,long.MaxValue-5);var listings=Array(row,"listings");var reservations=Array(row,"reservations");var claims=Array(row,"claims");if(listings.Count+reservations.Count+claims.Count>20)throw Invalid();var tickets=Array(row,"transfers").Select(value=>Transfer(value as JObject??throw Invalid())).ToArray();if(tickets.Select(ticket=>ticket.Id).Distinct(StringComparer.Ordinal).Count()!=tickets.Length)throw Invalid();var claimSummaries=new JArray();foreach(var value in claims){var claim=value as JObject??throw Invalid();ClaimSummary(claim,true);var clone=(JObject)value.DeepClone();clone.Remove("listingRevision");clone.Remove("collectorTicketId");claimSummaries.Add(clone);}var output=new JObject{["lastSequence"]=sequence,["listings"]=listings.DeepClone(),["reservations"]=reservations.DeepClone(),["claims"]=claimSummaries};
// Re-serialises with a throwing UTF-8 encoder so MarketplaceWire.Overview reparses the reduced
// document through its own checks.
return MarketplaceWire.Overview(new UTF8Encoding(false,true).GetBytes(output.ToString(Formatting.None)),tab,cursor,query,limit);}
/// <summary>
/// Local helper shared by listings and reservations; each entry must carry exactly id, revision,
/// state and price, with price 1..100000000.
/// </summary>
internal static MarketplaceAccountState ReadState(byte[] bytes){var row=Fields(Parse(bytes,MaximumBeginBytes),"generation","revision","listings","reservations","claims","transfers");MarketplaceOwnedListing[] Listings(string name)=>Array(row,name).Select(value=>{var item=value as JObject??throw Invalid();Fields(item,"id","revision","state","price");return new MarketplaceOwnedListing(Id(item,"id"),Number(item,"revision",1,long.MaxValue-5),EnumValue<MarketplaceTradeState>(item,"state"),(int)Number(item,"price",1,100000000));}).ToArray();
// Rejects more than 20 combined entries, listings not in Listed, Collecting or Returning, and
// reservations not Reserved. It also rejects an id shared between a listing and a reservation,
// duplicate claim or transfer ids, and two transfers for the same character id.
var listings=Listings("listings");var reservations=Listings("reservations");var claims=Array(row,"claims").Select(value=>ClaimSummary(value as JObject??throw Invalid(),false)).ToArray();var transfers=Array(row,"transfers").Select(value=>Transfer(value as JObject??throw Invalid())).ToArray();if(listings.Length+reservations.Length+claims.Length>20||listings.Any(value=>value.State!=MarketplaceTradeState.Listed&&value.State!=MarketplaceTradeState.Collecting&&value.State!=MarketplaceTradeState.Returning)||reservations.Any(value=>value.State!=MarketplaceTradeState.Reserved)||listings.Select(value=>value.Id).Concat(reservations.Select(value=>value.Id)).Distinct(StringComparer.Ordinal).Count()!=listings.Length+reservations.Length||claims.Select(value=>value.Id).Distinct(StringComparer.Ordinal).Count()!=claims.Length||transfers.Select(value=>value.Id).Distinct(StringComparer.Ordinal).Count()!=transfers.Length||transfers.Select(value=>value.Actor.CharacterId).Distinct(StringComparer.Ordinal).Count()!=transfers.Length)throw Invalid();
return new MarketplaceAccountState(Id(row,"generation"),Number(row,"revision",0,long.MaxValue-5),listings,reservations,claims,transfers);}
/// <summary>
/// Applies only the standalone transfer rules; ValidateTicket must be called separately to tie it
/// to a request and scope.
/// </summary>
internal static MarketplaceAccountTransfer ReadTransfer(byte[] bytes){return Transfer(Parse(bytes,MaximumBeginBytes));}
/// <summary>
/// SellerCoins claims must have no item and every other claim kind must have one; the item is
/// re-canonicalised through MarketplaceItemsCodec.
/// </summary>
internal static MarketplaceAccountClaim ReadClaim(byte[] bytes){var row=Parse(bytes,81920);var claim=ClaimSummary(row,true);var item=row["item"]==null||row["item"].Type==JTokenType.Null?null:Item(Object(row,"item"));if(claim.Kind==MarketplaceTradeClaimKind.SellerCoins?item!=null:item==null)throw Invalid();return new MarketplaceAccountClaim(claim,item);}
/// <summary>
/// The item is parsed and rewritten by MarketplaceItemsCodec, so the body carries its canonical
/// form rather than the caller's text.
/// </summary>
internal static string WriteBegin(MarketplaceAccountBegin request){ValidateBegin(request);var output=new JObject{["kind"]=request.Kind.ToString(),["operationId"]=request.OperationId,["expectedAccountRevision"]=request.ExpectedAccountRevision,["actor"]=ActorJson(request.Actor),["listingId"]=Nullable(request.ListingId),["expectedRevision"]=request.ExpectedRevision,["claimId"]=Nullable(request.ClaimId),["price"]=request.Price,["item"]=request.ItemJson==null?(JToken)JValue.CreateNull():ParseItem(request.ItemJson)};
return BoundBeginBody(output.ToString(Formatting.None));}
/// <summary>
/// Parsing allows 81920 bytes, but a body this method accepts can still fail BoundBeginBody's
/// 65536-byte limit when it is written again.
/// </summary>
internal static MarketplaceAccountBegin ReadBegin(string raw){var row=Fields(Parse(new UTF8Encoding(false,true).GetBytes(raw),81920),"kind","operationId","expectedAccountRevision","actor","listingId","expectedRevision","claimId","price","item");var request=new MarketplaceAccountBegin(EnumValue<MarketplaceAccountKind>(row,"kind"),Id(row,"operationId"),Number(row,"expectedAccountRevision",0,long.MaxValue-5),Actor(Object(row,"actor")),OptionalId(row,"listingId"),Number(row,"expectedRevision",0,long.MaxValue-5),OptionalId(row,"claimId"),(int)Number(row,"price",0,100000000),row["item"]==null||row["item"].Type==JTokenType.Null?null:Item(Object(row,"item")));ValidateBegin(request);return request;}
/// <summary>
/// Returns the caller's exact text only when it fits the size bound and canonicalises to the same
/// JSON as the request. Formatting differences are tolerated, but any field or item difference
/// throws.
/// </summary>
internal static string ExactBegin(MarketplaceAccountBegin request,string exactBody){BoundBeginBody(exactBody);
if(WriteBegin(ReadBegin(exactBody))!=WriteBegin(request))throw Invalid();return exactBody;}
/// <summary>
/// Byte count uses the strict encoder, so a string with a lone surrogate throws instead of being
/// measured.
/// </summary>
private static string BoundBeginBody(string body){return body!=null&&new UTF8Encoding(false,true).GetByteCount(body)<=MaximumBeginBytes?body:throw new System.IO.InvalidDataException("This item's complete listing request exceeds the supported marketplace size. No trade was prepared.");}
/// <summary>
/// Recorded steps must carry no native checkpoint and all other steps require a valid digest; the
/// expected revision is limited to 1 or 2, matching the open phases in Transfer.
/// </summary>
internal static string WriteAdvance(MarketplaceAccountAdvance request){if(request==null||!System.Enum.IsDefined(typeof(MarketplaceAccountStep),request.Step)||request.ExpectedRevision!=1&&request.ExpectedRevision!=2||!MarketplaceLedgerCodec.Digest(request.DescriptorHash)||((request.Step==MarketplaceAccountStep.Recorded)?request.NativeCheckpointHash!=null:!MarketplaceLedgerCodec.Digest(request.NativeCheckpointHash)))throw Invalid();ValidateActor(request.Actor);return new JObject{["step"]=request.Step.ToString(),["expectedRevision"]=request.ExpectedRevision,["actor"]=ActorJson(request.Actor),["descriptorHash"]=request.DescriptorHash,["nativeCheckpointHash"]=Nullable(request.NativeCheckpointHash)}.ToString(Formatting.None);}
/// <summary>
/// Retirement accepts revisions 1..3, and the checkpoint may be null, but if present must be a
/// digest.
/// </summary>
internal static string WriteRetire(MarketplaceAccountRetire request){if(request==null||request.ExpectedRevision<1||request.ExpectedRevision>3||!MarketplaceLedgerCodec.Digest(request.DescriptorHash)||(request.NativeCheckpointHash!=null&&!MarketplaceLedgerCodec.Digest(request.NativeCheckpointHash)))throw Invalid();ValidateActor(request.Actor);return new JObject{["expectedRevision"]=request.ExpectedRevision,["actor"]=ActorJson(request.Actor),["descriptorHash"]=request.DescriptorHash,["nativeCheckpointHash"]=Nullable(request.NativeCheckpointHash)}.ToString(Formatting.None);}
/// <summary>
/// The character number is written with invariant culture so it matches the canonical decimal form
/// ValidateActor demands.
/// </summary>
internal static MarketplaceAccountActor ActorFor(MarketplaceAccountScope scope){return new MarketplaceAccountActor(scope.Character.ToString(System.Globalization.CultureInfo.InvariantCulture),scope.Authority,scope.Epoch);}
/// <summary>
/// Fields are NUL-joined in a fixed order, the account is represented only by a hash of its
/// SteamId, and a missing claim becomes an empty string. Reordering or reformatting any part
/// changes the hash that ValidateTicket compares against the ticket.
/// </summary>
internal static string Descriptor(MarketplaceAccountScope scope,MarketplaceAccountTransfer ticket){return MarketplaceAccountCanonical.Hash(string.Join("\0",new[]{"beyond-account-transfer/1",scope.Generation,MarketplaceAccountCanonical.Hash("account\0"+scope.SteamId),ticket.Id,Decimal(ticket.Sequence),ticket.Kind.ToString(),ticket.Actor.CharacterId,ticket.Actor.Authority,ticket.Actor.CharacterEpoch,ticket.ListingId,Decimal(ticket.ListingRevision),ticket.ClaimId??"",Decimal(ticket.Coins),Decimal(ticket.Price),ticket.PayloadDigest}));}
/// <summary>
/// Colon-joined digest of listing, claim, coin amount and revision in invariant decimal form.
/// </summary>
internal static string CoinsDigest(string listing,string claim,int coins,long revision){return MarketplaceAccountCanonical.Hash("coins:"+listing+":"+claim+":"+Decimal(coins)+":"+Decimal(revision));}
/// <summary>
/// The ticket's sequence must be the expected account revision plus one, so expecting 41 requires
/// 42. A deposit's listing id is the first 32 characters of a hash over the account hash, that
/// sequence and the operation id, and its payload digest must equal the item's digest. Other
/// listing operations must name the requested listing at expected revision plus one.
/// </summary>
internal static void ValidateTicket(MarketplaceAccountScope scope,MarketplaceAccountBegin request,MarketplaceAccountTransfer ticket,string payload,int amount){ValidateBegin(request);if(ticket==null||ticket.Id!=request.OperationId||ticket.Kind!=request.Kind||ticket.Sequence!=request.ExpectedAccountRevision+1||!request.Actor.Matches(ActorFor(scope))||!ticket.Actor.Matches(request.Actor)||ticket.DescriptorHash!=Descriptor(scope,ticket)||ticket.PayloadDigest!=payload||ticket.Coins!=amount)throw Invalid();if(request.Kind==MarketplaceAccountKind.DepositItem){var expectedListing=MarketplaceAccountCanonical.Hash(MarketplaceAccountCanonical.Hash("account\0"+scope.SteamId)+":"+Decimal(ticket.Sequence)+":"+request.OperationId).Substring(0,32);if(ticket.ListingId!=expectedListing||ticket.ListingRevision!=1||ticket.ClaimId!=null||ticket.Price!=request.Price||request.ItemJson==null||MarketplaceAccountCanonical.ItemDigest(request.ItemJson)!=payload)throw Invalid();}else if(request.Kind==MarketplaceAccountKind.CollectClaim){if(ticket.ClaimId!=request.ClaimId||ticket.Price!=0)throw Invalid();}else if(ticket.ListingId!=request.ListingId||ticket.ListingRevision!=request.ExpectedRevision+1||ticket.ClaimId!=null||ticket.Price!=0)throw Invalid();}
/// <summary>
/// Bounding revisions below long.MaxValue-4 keeps the plus-one in ValidateTicket from overflowing.
/// Deposits carry an item and price but no listing or claim, CollectClaim carries only a claim id,
/// and the remaining kinds carry only a listing id.
/// </summary>
private static void ValidateBegin(MarketplaceAccountBegin request){if(request==null||!System.Enum.IsDefined(typeof(MarketplaceAccountKind),request.Kind)||!MarketplaceLedgerCodec.Id(request.OperationId)||request.ExpectedAccountRevision<0||request.ExpectedAccountRevision>=long.MaxValue-4||(request.Kind==MarketplaceAccountKind.DepositItem?request.ListingId!=null||request.ExpectedRevision!=0||request.ClaimId!=null||request.Price<1||request.Price>100000000||request.ItemJson==null:request.Kind==MarketplaceAccountKind.CollectClaim?request.ListingId!=null||request.ExpectedRevision<1||request.ExpectedRevision>=long.MaxValue-4||!MarketplaceLedgerCodec.Id(request.ClaimId)||request.Price!=0||request.ItemJson!=null:!MarketplaceLedgerCodec.Id(request.ListingId)||request.ExpectedRevision<1||request.ExpectedRevision>=long.MaxValue-4||request.ClaimId!=null||request.Price!=0||request.ItemJson!=null))throw Invalid();ValidateActor(request.Actor);if(request.ItemJson!=null)MarketplaceItemsCodec.Read(request.ItemJson);}
private static MarketplaceAccountActor Actor(JObject row){Fields(row,"characterId","authority","characterEpoch");var actor=new MarketplaceAccountActor(Text(row,"characterId",20),Text(row,"authority",64),Id(row,"characterEpoch"));ValidateActor(actor);return actor;}
/// <summary>
/// The character id must round-trip through long parsing unchanged, so "-3" passes while "+3", "03"
/// and "0" fail. Authority is either empty or a digest.
/// </summary>
private static void ValidateActor(MarketplaceAccountActor actor){long value;if(actor==null||!long.TryParse(actor.CharacterId,System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out value)||value==0||value.ToString(System.Globalization.CultureInfo.InvariantCulture)!=actor.CharacterId||(actor.Authority!=""&&!MarketplaceLedgerCodec.Digest(actor.Authority))||!MarketplaceLedgerCodec.Id(actor.CharacterEpoch))throw Invalid();}
private static JObject ActorJson(MarketplaceAccountActor actor){return new JObject{["characterId"]=actor.CharacterId,["authority"]=actor.Authority,["characterEpoch"]=actor.CharacterEpoch};}
/// <summary>
/// Detail mode additionally requires the item property without reading it. The claim id must equal
/// the value ClaimId derives from its listing and kind, and only SellerCoins claims may carry
/// coins, at least 1.
/// </summary>
private static MarketplaceAccountOwnedClaim ClaimSummary(JObject row,bool detail){if(detail)Fields(row,"id","listingId","revision","listingRevision","kind","coins","collectorTicketId","item");else Fields(row,"id","listingId","revision","listingRevision","kind","coins","collectorTicketId");var id=Id(row,"id");var listing=Id(row,"listingId");var kind=EnumValue<MarketplaceTradeClaimKind>(row,"kind");var coins=(int)Number(row,"coins",0,100000000);if(id!=ClaimId(listing,kind)||(kind==MarketplaceTradeClaimKind.SellerCoins?coins<1:coins!=0))throw Invalid();return new MarketplaceAccountOwnedClaim(id,listing,Number(row,"revision",1,long.MaxValue-5),Number(row,"listingRevision",1,long.MaxValue-5),kind,coins,OptionalId(row,"collectorTicketId"));}
/// <summary>
/// Truncates the hash to 32 characters, the same length Id accepts.
/// </summary>
private static string ClaimId(string listing,MarketplaceTradeClaimKind kind){return MarketplaceAccountCanonical.Hash(listing+":"+kind.ToString()).Substring(0,32);}
private static string Decimal(long value){return value.ToString(System.Globalization.CultureInfo.InvariantCulture);}
private static JObject ParseItem(string raw){return JObject.Parse(MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(raw)));}
private static string Item(JObject row){return MarketplaceItemsCodec.Write(MarketplaceItemsCodec.Read(row.ToString(Formatting.None)));}
private static JToken Nullable(string value){return value==null?(JToken)JValue.CreateNull():new JValue(value);}
/// <summary>
/// The message is length- and character-checked but discarded. Codes must be 1..64 lowercase
/// letters or underscores, and revision allows one more than other ranges so a listing revision
/// plus one still fits.
/// </summary>
private static MarketplaceTradeResult Result(JObject row){Fields(row,"success","code","message","listingId","revision","claimId");var code=Text(row,"code",64);Text(row,"message",512);if(code.Length==0||code.Any(c=>!((c>='a'&&c<='z')||c=='_')))throw Invalid();return new MarketplaceTradeResult(Bool(row,"success"),code,OptionalId(row,"listingId"),Number(row,"revision",1,long.MaxValue-4),OptionalId(row,"claimId"));}
/// <summary>
/// The first pass only counts and screens tokens: more than 16384, any comment, any floating-point
/// number or any undefined value rejects the input before a tree is built. The decoder throws on
/// invalid UTF-8.
/// </summary>
private static JObject Parse(byte[] bytes,int maximum){if(bytes==null||bytes.Length<2||bytes.Length>maximum)throw Invalid();var raw=new UTF8Encoding(false,true).GetString(bytes);MarketplaceItemsJsonSyntax.Check(raw,16,16384);using(var scan=new JsonTextReader(new System.IO.StringReader(raw)){MaxDepth=16,DateParseHandling=DateParseHandling.None}){var values=0;while(scan.Read()){if(++values > 16384||scan.TokenType==JsonToken.Comment||scan.TokenType==JsonToken.Float||scan.TokenType==JsonToken.Undefined)throw Invalid();}}
// Duplicate property names raise errors, and any token after the root object rejects the document;
// JObject.Load also refuses a non-object root.
using(var reader=new JsonTextReader(new System.IO.StringReader(raw)){MaxDepth=16,DateParseHandling=DateParseHandling.None}){var value=JObject.Load(reader,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error});if(reader.Read())throw Invalid();return value;}}
/// <summary>
/// With duplicates already refused, an equal count plus every name being listed means the object
/// has exactly these keys and none missing.
/// </summary>
private static JObject Fields(JObject row,params string[] names){if(row.Count!=names.Length||row.Properties().Any(property=>!names.Contains(property.Name,StringComparer.Ordinal)))throw Invalid();return row;}
private static JObject Object(JObject row,string name){return row[name] as JObject??throw Invalid();}
/// <summary>
/// Every array in these formats is capped at 20 elements.
/// </summary>
private static JArray Array(JObject row,string name){var value=row[name] as JArray;if(value==null||value.Count>20)throw Invalid();return value;}
/// <summary>
/// Length is counted in UTF-16 units. Any surrogate is refused, so characters outside the Basic
/// Multilingual Plane never pass, nor do control or format characters.
/// </summary>
private static string Text(JObject row,string name,int maximum){var value=row[name];if(value==null||value.Type!=JTokenType.String)throw Invalid();var text=row.Value<string>(name);if(text.Length>maximum||text.Any(c=>char.IsControl(c)||char.IsSurrogate(c)||char.GetUnicodeCategory(c)==System.Globalization.UnicodeCategory.Format))throw Invalid();return text;}
private static bool Bool(JObject row,string name){var value=row[name];if(value==null||value.Type!=JTokenType.Boolean)throw Invalid();return row.Value<bool>(name);}
private static string Id(JObject row,string name){var value=Text(row,name,32);if(!MarketplaceLedgerCodec.Id(value))throw Invalid();return value;}
private static string Digest(JObject row,string name){var value=Text(row,name,64);if(!MarketplaceLedgerCodec.Digest(value))throw Invalid();return value;}
private static string OptionalId(JObject row,string name){return row[name]==null||row[name].Type==JTokenType.Null?null:Id(row,name);}
private static string OptionalDigest(JObject row,string name){return row[name]==null||row[name].Type==JTokenType.Null?null:Digest(row,name);}
/// <summary>
/// Only JSON integer tokens are accepted; the token text is reparsed so values beyond the long
/// range fail rather than wrap.
/// </summary>
private static long Number(JObject row,string name,long minimum,long maximum){long value;if(row[name]==null||row[name].Type!=JTokenType.Integer||!long.TryParse(row[name].ToString(),System.Globalization.NumberStyles.AllowLeadingSign,System.Globalization.CultureInfo.InvariantCulture,out value)||value<minimum||value>maximum)throw Invalid();return value;}
/// <summary>
/// Names must match case-sensitively and exactly; numeric text such as "1" parses but fails the
/// round-trip comparison.
/// </summary>
private static T EnumValue<T>(JObject row,string name)where T:struct{var raw=Text(row,name,32);T value;if(!System.Enum.TryParse(raw,false,out value)||!System.Enum.IsDefined(typeof(T),value)||value.ToString()!=raw)throw Invalid();return value;}
/// <summary>
/// Single exception for every rejected shape, so callers cannot distinguish which check failed.
/// </summary>
private static System.IO.InvalidDataException Invalid(){return new System.IO.InvalidDataException("Unsupported account marketplace response; no native effect authorized.");}
/// <summary>
/// Only the expected account revision and actor are sent; kind, listing and item are not validated
/// here.
/// </summary>
internal static string WriteAbandonPreparation(MarketplaceAccountBegin request){if(request==null||!MarketplaceLedgerCodec.Id(request.OperationId)||request.ExpectedAccountRevision<0||request.ExpectedAccountRevision>=long.MaxValue-4)throw Invalid();ValidateActor(request.Actor);return new JObject{["expectedAccountRevision"]=request.ExpectedAccountRevision,["actor"]=ActorJson(request.Actor)}.ToString(Formatting.None);}
/// <summary>
/// The fence must report an account revision strictly above the one the operation expected, proving
/// the account moved past it.
/// </summary>
internal static MarketplaceAccountPreparationFence ReadPreparationFence(byte[] bytes){var row=Fields(Parse(bytes,4096),"protocol","generation","accountKey","operationId","expectedAccountRevision","accountRevision","actor");if(Text(row,"protocol",48)!="beyond-account-preparation-fence/1")throw Invalid();var expected=Number(row,"expectedAccountRevision",0,long.MaxValue-5);var current=Number(row,"accountRevision",1,long.MaxValue-5);if(current<=expected)throw Invalid();return new MarketplaceAccountPreparationFence(Id(row,"generation"),Digest(row,"accountKey"),Id(row,"operationId"),expected,current,Actor(Object(row,"actor")));}
/// <summary>
/// Ties the fence to this scope's generation and account key and to the begin's operation id and
/// expected revision. It also requires the fence actor, the request actor and the scope actor to
/// agree.
/// </summary>
internal static void ValidatePreparationFence(MarketplaceAccountScope scope,MarketplaceAccountBegin begin,MarketplaceAccountPreparationFence fence){if(scope==null||begin==null||fence==null||fence.Generation!=scope.Generation||fence.AccountKey!=scope.AccountKey||fence.OperationId!=begin.OperationId||fence.ExpectedAccountRevision!=begin.ExpectedAccountRevision||fence.AccountRevision<=begin.ExpectedAccountRevision||fence.AccountRevision>=long.MaxValue-4||!fence.Actor.Matches(begin.Actor)||!begin.Actor.Matches(ActorFor(scope)))throw new System.IO.InvalidDataException("The account preparation fence does not match this exact loaded operation.");}
}}
