/*
 * Converts marketplace item records between JSON text and MarketplaceItemsItem objects, checking
 * every field on the way in. Read passes the text through Object for size, depth and token limits,
 * checks the exact property set with Fields, then parses each value with the typed readers, and
 * any of them throws the same InvalidDataException from Bad on a mismatch. Float quantities travel
 * as the raw 32-bit pattern of a float, converted with Bits and Float and bounded by Finite. Write
 * builds the JSON itself and then runs its own output through Read, so it only returns text that
 * Read accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Beyond.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Beyond.Plugin.Integration{
 internal static class MarketplaceItemsCodec{
  internal const string AdapterId="pov615-clean-gear-v1";
  internal const string TypedAdapterId="pov615-typed-items-v2";
  /// <summary>
  /// Applies to both the character count and the UTF-8 byte count of the JSON text checked in
  /// Object.
  /// </summary>
  internal const int MaximumBytes=65536;
  /// <summary>
  /// No byte order mark, and invalid UTF-16 (such as a lone surrogate) throws instead of being
  /// silently replaced.
  /// </summary>
  internal static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
  /// <summary>
  /// Reinterprets the float's IEEE bits rather than converting its value: for example, 1.0f becomes
  /// 0x3F800000, which is 1065353216.
  /// </summary>
  internal static uint Bits(float value)=>unchecked((uint)BitConverter.SingleToInt32Bits(value));
  internal static float Float(uint bits)=>BitConverter.Int32BitsToSingle(unchecked((int)bits));
  /// <summary>
  /// Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters, which is the form that
  /// Digest accepts.
  /// </summary>
  internal static string Hash(string value){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Rejects NaN, infinities and magnitudes above 1e9. With positive set, negatives are also
  /// rejected, but negative zero passes because -0f &gt;= 0 is true.
  /// </summary>
  internal static bool Finite(uint value,bool positive=false){float number=Float(value);return float.IsFinite(number)&&Math.Abs(number)<=1000000000f&&(!positive||number>=0);}
  internal static bool SaveableDurability(uint value)
  {
    if(!Finite(value,true))return false;
    // Durability is stored elsewhere as a hundredfold integer, so the scaled value must fit in an
    // int. For example, 1e9 passes Finite but becomes 1e11 here and is rejected.
    double raw=Float(value)*100f;
    return raw>=0.0&&raw<=2147483647.0;
  }
  internal static bool MatchesPortableBaseValues(MarketplaceItemsBase values,bool requires)
  {
    // With requires set, both damage values must be present. Absent values otherwise pass.
    if(values==null||requires&&!(values.DamageBits!=null&&values.DamagePerLevelBits!=null))return false;
    // 2147483648U is the pattern with only the sign bit set, negative zero, which Finite lets
    // through and this check excludes.
    return (values.DamageBits==null||values.DamageBits.Value!=2147483648U&&Finite(values.DamageBits.Value,true))&&(values.DamagePerLevelBits==null||values.DamagePerLevelBits.Value!=2147483648U&&Finite(values.DamagePerLevelBits.Value,true));
  }
  /// <summary>
  /// Besides control and format characters and angle brackets, every surrogate is refused, so no
  /// character outside the Basic Multilingual Plane can appear.
  /// </summary>
  internal static bool Plain(string value,int maximum){if(value==null||value.Length>maximum)return false;foreach(char character in value)if(char.IsControl(character)||char.IsSurrogate(character)||character=='<'||character=='>'||char.GetUnicodeCategory(character)==UnicodeCategory.Format)return false;return true;}
  /// <summary>A named real parameter: an id key and a finite value within the codec's bound.</summary>
  internal static bool SafeReal(string key,double value)=>Id(key,64)&&!double.IsNaN(value)&&!double.IsInfinity(value)&&Math.Abs(value)<=1000000000d;
  /// <summary>
  /// Non-empty, and only ASCII letters, digits, dot, hyphen and underscore.
  /// </summary>
  internal static bool Id(string value,int maximum)=>!string.IsNullOrEmpty(value)&&value.Length<=maximum&&value.All(c=>c>='a'&&c<='z'||c>='A'&&c<='Z'||c>='0'&&c<='9'||c=='.'||c=='-'||c=='_');
  /// <summary>
  /// Exactly 64 lowercase hex digits, the shape produced by Hash.
  /// </summary>
  internal static bool Digest(string value)=>value!=null&&value.Length==64&&value.All(c=>c>='0'&&c<='9'||c>='a'&&c<='f');
  internal static JObject Object(string json)
  {
    // Rejects null, empty and oversized input with Bad before any parsing starts.
    if(json==null||json.Length==0||json.Length>MaximumBytes||Utf8.GetByteCount(json)>MaximumBytes)throw Bad();
    // Called with the same depth and node limits that the reader and the descendant loop below
    // enforce.
    MarketplaceItemsJsonSyntax.Check(json,12,8192);
    using(JsonTextReader reader=new JsonTextReader(new StringReader(json)){MaxDepth=12,DateParseHandling=DateParseHandling.None,FloatParseHandling=FloatParseHandling.Decimal,SupportMultipleContent=false})
    {
      // Duplicate property names throw inside the loader. Comments are loaded rather than skipped
      // so that the descendant scan can find and reject them.
      JToken token=JToken.ReadFrom(reader,new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error,CommentHandling=CommentHandling.Load,LineInfoHandling=LineInfoHandling.Ignore});
      // The root must be an object, and a successful further Read means trailing content followed
      // it.
      if(token.Type!=JTokenType.Object||reader.Read())throw Bad();
      int count=0;foreach(JToken descendant in ((JObject)token).DescendantsAndSelf())
      {
        // Counts the root and every nested token, so at most 8192 tokens in total, and refuses the
        // comment, undefined and constructor token types.
        if(++count>8192||descendant.Type==JTokenType.Comment||descendant.Type==JTokenType.Undefined||descendant.Type==JTokenType.Constructor)throw Bad();
        if(descendant.Type==JTokenType.String&&((string)descendant).Length>32768)throw Bad();
      }
      return (JObject)token;
    }
  }
  /// <summary>
  /// The object must hold exactly the listed names, compared ordinally: none missing and none
  /// extra.
  /// </summary>
  internal static void Fields(JObject value,params string[] names){if(value.Properties().Count()!=names.Length||names.Any(n=>value.Property(n,StringComparison.Ordinal)==null)||value.Properties().Any(p=>!names.Contains(p.Name,StringComparer.Ordinal)))throw Bad();}
  private static JObject Obj(JToken token)=>token as JObject??throw Bad();
  private static JArray Array(JToken token,int maximum){JArray array=token as JArray;if(array==null||array.Count>maximum)throw Bad();return array;}
  internal static string Text(JToken token,int maximum,bool id=false){if(token?.Type!=JTokenType.String)throw Bad();string value=(string)token;if(!(id?Id(value,maximum):Plain(value,maximum)))throw Bad();return value;}
  /// <summary>
  /// Parses the token's raw text, so an integer too large for long fails here instead of
  /// overflowing, and then checks the inclusive range.
  /// </summary>
  internal static int Int(JToken token,int minimum,int maximum){long number;if(token?.Type!=JTokenType.Integer||!long.TryParse(token.ToString(Formatting.None),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out number)||number<minimum||number>maximum)throw Bad();return (int)number;}
  internal static long Long(JToken token){long number;if(token?.Type!=JTokenType.Integer||!long.TryParse(token.ToString(Formatting.None),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out number))throw Bad();return number;}
  /// <summary>
  /// NumberStyles.None allows no sign, so negative integers are rejected rather than wrapped.
  /// </summary>
  internal static uint UInt(JToken token){uint number;if(token?.Type!=JTokenType.Integer||!uint.TryParse(token.ToString(Formatting.None),NumberStyles.None,CultureInfo.InvariantCulture,out number))throw Bad();return number;}
  private static bool Bool(JToken token){if(token==null||token.Type!=JTokenType.Boolean)throw Bad();return (bool)token;}
  /// <summary>
  /// A JSON null gives null. Any other token, or an absent one, still goes through Text and must be
  /// a string.
  /// </summary>
  private static string OptionalText(JToken token,int maximum)=>token!=null&&token.Type==JTokenType.Null?null:Text(token,maximum);
  private static uint? OptionalBits(JToken token)=>token!=null&&token.Type==JTokenType.Null?null:new uint?(UInt(token));
  private static void Bound(uint? bits){if(bits!=null&&!Finite(bits.Value,true))throw Bad();}
  /// <summary>
  /// Unlike MatchesPortableBaseValues, each present value must equal the expected bit pattern
  /// exactly, and no range check is made.
  /// </summary>
  internal static bool MatchesBaseRolls(MarketplaceItemsBase values,bool required,uint expectedDamageBits,uint expectedPerLevelBits)
  {
    if(values==null||required&&!(values.DamageBits!=null&&values.DamagePerLevelBits!=null))return false;
    if(values.DamageBits!=null&&values.DamageBits.Value!=expectedDamageBits)return false;
    return values.DamagePerLevelBits==null||values.DamagePerLevelBits.Value==expectedPerLevelBits;
  }
  internal static InvalidDataException Bad()=>new InvalidDataException("Unsupported or malformed marketplace item data.");
  internal static MarketplaceItemsItem Read(string json)
  {
    // Only schemas 1 and 2 exist. The schema decides the property set and several limits below.
    JObject root=Object(json);int schema=Int(root["schema"],1,2);
    string[] names={"schema","adapter","povVersion","catalogue","prefab","nativeVersion","stack","quality","variant","worldLevel","durabilityBits","pickedUp","cheated","crafterId","crafterName","rarity","gear","potential","born","baseValues","implicits","origin"};
    // Schema 2 adds fingerprint and state to the 22 properties of schema 1.
    Fields(root,schema==1?names:names.Concat(new[]{"fingerprint","state"}).ToArray());
    // Schema 1 fixes the stack at 1 and caps quality at 100. Schema 2 allows stacks up to 1000000
    // and quality up to 1000. nativeVersion must be exactly 110.
    var item=new MarketplaceItemsItem{Schema=schema,Adapter=Text(root["adapter"],64,true),PovVersion=Text(root["povVersion"],32,true),Catalogue=Text(root["catalogue"],64),Prefab=Text(root["prefab"],128),NativeVersion=Int(root["nativeVersion"],110,110),Stack=Int(root["stack"],1,schema==1?1:1000000),Quality=Int(root["quality"],1,schema==1?100:1000),Variant=Int(root["variant"],0,1024),WorldLevel=Int(root["worldLevel"],0,255),DurabilityBits=UInt(root["durabilityBits"]),PickedUp=Bool(root["pickedUp"]),Cheated=Bool(root["cheated"]),CrafterId=Long(root["crafterId"]),CrafterName=Text(root["crafterName"],128),Rarity=OptionalText(root["rarity"],16),Born=Bool(root["born"]),Origin=OptionalText(root["origin"],200)};
    // The prefab goes to MarketplaceDonorScopePolicy only when the profile for a schema 2 item is
    // the same instance as Current616, by reference comparison. Otherwise it must be an Id. Schema
    // 1 pins the adapter and version, and schema 2 needs a known profile. Schema 1 also requires
    // pickedUp and born, and its rarity is limited to common, magic or rare, while schema 2 also
    // allows unique and legendary.
    if(!(schema==2&&(object)MarketplaceCatalogueProfiles.ForItem(item.Adapter,item.PovVersion,item.NativeVersion)==(object)MarketplaceCatalogueProfiles.Current616?MarketplaceDonorScopePolicy.Prefab(item.Prefab):Id(item.Prefab,128))||(schema==1?item.Adapter!=AdapterId||item.PovVersion!="6.0.15":MarketplaceCatalogueProfiles.ForItem(item.Adapter,item.PovVersion,item.NativeVersion)==null)||!Digest(item.Catalogue)||(schema==1?!Finite(item.DurabilityBits,true):!SaveableDurability(item.DurabilityBits))||(schema==1&&(!item.PickedUp||!item.Born)||item.Rarity!=null&&item.Rarity!="common"&&item.Rarity!="magic"&&item.Rarity!="rare"&&(schema==1||item.Rarity!="unique"&&item.Rarity!="legendary")))throw Bad();
    if(schema==2){item.Fingerprint=Text(root["fingerprint"],64);if(!Digest(item.Fingerprint))throw Bad();item.State=MarketplaceItemsStateCodec.Read(Obj(root["state"]));}
    // After ItemOrigin.Valid passes, the third '|'-separated segment must be a 32-digit hex GUID
    // in "N" form that is not all zeros.
    if(item.Origin!=null&&(!ItemOrigin.Valid(item.Origin,item.Prefab)||!Guid.TryParseExact(item.Origin.Split('|')[2],"N",out Guid originId)||originId==Guid.Empty))throw Bad();
    // All three base keys must be present, though each may be null.
    JObject bases=Obj(root["baseValues"]);Fields(bases,"damageBits","damagePerLevelBits","evasionCoefficientBits");
    item.BaseValues=new MarketplaceItemsBase{DamageBits=OptionalBits(bases["damageBits"]),DamagePerLevelBits=OptionalBits(bases["damagePerLevelBits"]),EvasionCoefficientBits=OptionalBits(bases["evasionCoefficientBits"])};Bound(item.BaseValues.DamageBits);Bound(item.BaseValues.DamagePerLevelBits);Bound(item.BaseValues.EvasionCoefficientBits);
    if(root["potential"].Type!=JTokenType.Null){JObject potential=Obj(root["potential"]);Fields(potential,"spent","baseMaximum");item.Potential=new MarketplaceItemsPotential{Spent=Int(potential["spent"],0,10000000),BaseMaximum=Int(potential["baseMaximum"],1,1000000)};}
    item.Implicits=Array(root["implicits"],16).Select(token=>{JObject o=Obj(token);Fields(o,"definition","value");return new MarketplaceItemsImplicit{Definition=Text(o["definition"],64,true),Value=Int(o["value"],-1000000,1000000)};}).ToArray();
    // Implicit definitions must be unique under ordinal comparison.
    if(item.Implicits.Select(i=>i.Definition).Distinct(StringComparer.Ordinal).Count()!=item.Implicits.Length)throw Bad();
    // The gear GUID uses the hyphen-free "N" form and may not be empty, and affix definitions must
    // be unique.
    if(root["gear"].Type!=JTokenType.Null){JObject g=Obj(root["gear"]);Fields(g,"guid","origin","itemLevel","affixes");item.Gear=new MarketplaceItemsGear{Guid=Text(g["guid"],32),Origin=Text(g["origin"],128),ItemLevel=Int(g["itemLevel"],0,100000),Affixes=Array(g["affixes"],16).Select(ReadAffix).ToArray()};if(!Guid.TryParseExact(item.Gear.Guid,"N",out Guid id)||id==Guid.Empty||item.Gear.Affixes.Select(a=>a.Definition).Distinct(StringComparer.Ordinal).Count()!=item.Gear.Affixes.Length)throw Bad();}
    // Schema 1 only: a common item (null rarity counts as common) may not carry affixes, and any
    // other rarity must have gear with at least one affix. Schema 2 skips this rule.
    bool common=item.Rarity==null||item.Rarity=="common";if(schema==1?(common?item.Gear!=null&&item.Gear.Affixes.Length!=0:item.Gear==null||item.Gear.Affixes.Length==0):false)throw Bad();
    return item;
  }
  private static MarketplaceItemsAffix ReadAffix(JToken token)
  {
    // Place is 0 or 1 and target is 0 to 2. Modifier bits may be negative but must be finite
    // within 1e9, and each modifier's subjects must be distinct non-negative ints, at most 8 of
    // them.
    JObject o=Obj(token);Fields(o,"definition","revision","tier","place","target","modifiers");var a=new MarketplaceItemsAffix{Definition=Text(o["definition"],128,true),Revision=Int(o["revision"],0,int.MaxValue),Tier=Text(o["tier"],32,true),Place=Int(o["place"],0,1),Target=Int(o["target"],0,2),Modifiers=Array(o["modifiers"],8).Select(m=>{JObject x=Obj(m);Fields(x,"stat","form","valueBits","rolledBits","subjects");var y=new MarketplaceItemsModifier{Stat=Int(x["stat"],0,int.MaxValue),Form=Int(x["form"],0,int.MaxValue),ValueBits=UInt(x["valueBits"]),RolledBits=UInt(x["rolledBits"]),Subjects=Array(x["subjects"],8).Select(s=>Int(s,0,int.MaxValue)).ToArray()};if(!Finite(y.ValueBits)||!Finite(y.RolledBits)||y.Subjects.Distinct().Count()!=y.Subjects.Length)throw Bad();return y;}).ToArray()};
    // An affix with no modifiers is rejected.
    if(a.Modifiers.Length==0)throw Bad();return a;
  }
  internal static string Write(MarketplaceItemsItem item)
  {
    if(item==null||item.BaseValues==null||item.Implicits==null)throw Bad();
    // Properties are added in the same order that Read lists them, and null members become
    // explicit JSON nulls so that Fields finds every key.
    JObject root=new JObject{["schema"]=item.Schema,["adapter"]=item.Adapter,["povVersion"]=item.PovVersion,["catalogue"]=item.Catalogue,["prefab"]=item.Prefab,["nativeVersion"]=item.NativeVersion,["stack"]=item.Stack,["quality"]=item.Quality,["variant"]=item.Variant,["worldLevel"]=item.WorldLevel,["durabilityBits"]=item.DurabilityBits,["pickedUp"]=item.PickedUp,["cheated"]=item.Cheated,["crafterId"]=item.CrafterId,["crafterName"]=item.CrafterName,["rarity"]=item.Rarity==null?JValue.CreateNull():(JToken)item.Rarity,["gear"]=item.Gear==null?JValue.CreateNull():(JToken)Gear(item.Gear),["potential"]=item.Potential==null?JValue.CreateNull():(JToken)new JObject{["spent"]=item.Potential.Spent,["baseMaximum"]=item.Potential.BaseMaximum},["born"]=item.Born,["baseValues"]=new JObject{["damageBits"]=Nullable(item.BaseValues.DamageBits),["damagePerLevelBits"]=Nullable(item.BaseValues.DamagePerLevelBits),["evasionCoefficientBits"]=Nullable(item.BaseValues.EvasionCoefficientBits)},["implicits"]=new JArray(item.Implicits.Select(i=>i==null?throw Bad():new JObject{["definition"]=i.Definition,["value"]=i.Value})),["origin"]=item.Origin==null?JValue.CreateNull():(JToken)item.Origin};
    // Schema 1 output may not carry schema 2 members, and Write throws instead of dropping them.
    if(item.Schema==2){root.Add("fingerprint",item.Fingerprint==null?JValue.CreateNull():(JToken)item.Fingerprint);root.Add("state",item.State==null?JValue.CreateNull():(JToken)MarketplaceItemsStateCodec.Write(item.State));}else if(item.Fingerprint!=null||item.State!=null)throw Bad();
    // The output is parsed again, so any value Read would refuse makes Write throw instead of
    // producing unreadable text.
    string result=root.ToString(Formatting.None);Read(result);return result;
  }
  /// <summary>
  /// Widened to long so that the JSON holds a plain integer, which UInt then reads back.
  /// </summary>
  private static JToken Nullable(uint? value)=>value==null?JValue.CreateNull():(JToken)(long)value.Value;
  /// <summary>
  /// A null affix list, affix, modifier list, modifier or subject array throws Bad instead of being
  /// written as null.
  /// </summary>
  internal static JObject Gear(MarketplaceItemsGear g)=>new JObject{["guid"]=g.Guid,["origin"]=g.Origin,["itemLevel"]=g.ItemLevel,["affixes"]=new JArray((g.Affixes??throw Bad()).Select(a=>a==null?throw Bad():new JObject{["definition"]=a.Definition,["revision"]=a.Revision,["tier"]=a.Tier,["place"]=a.Place,["target"]=a.Target,["modifiers"]=new JArray((a.Modifiers??throw Bad()).Select(m=>m==null?throw Bad():new JObject{["stat"]=m.Stat,["form"]=m.Form,["valueBits"]=m.ValueBits,["rolledBits"]=m.RolledBits,["subjects"]=new JArray(m.Subjects??throw Bad())}))}))};
 }
}
