/*
 * Decides whether a JSON proof belongs to one service, world, epoch, user and object. Matches
 * checks its arguments and size, runs StrictTokens as a lexical pre-scan, then parses a JObject
 * and compares fields through Integer and Coordinate. Anchor proofs use schema 1 and their own
 * field set, while anvil and runechest proofs use schema 1 or 2 and actor fields. Malformed,
 * oversized or mismatched input yields false, and the caught parse and conversion exceptions also
 * yield false.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Beyond.Plugin.Integration {
    /// Bounded private proof check for the Rune Anchor, enchanting anvil, and runechest.
    internal static class PrivateAnvilIdentityProof {
        /// <summary>
        /// The limit of 524288 applies first to the character count and then to the UTF-8 byte
        /// count.
        /// </summary>
        private const int MaximumBytes = 512 * 1024;
        internal static bool Matches(string json, string service, long world, int epoch,
            long user, uint id, int level, float x, float y, float z) {
            if ((service != "anchor" && service != "anvil" && service != "runechest") || world == 0 ||
                user == 0 || id == 0 || !Pov6IslandIdentityRules.KnownEpoch(epoch) || level < 1 ||
                level > 1000 || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z) ||
                string.IsNullOrEmpty(json) || json.Length > MaximumBytes) return false;
            try {
                // The character check avoids encoding overlong input, and the byte check catches
                // text whose multi-byte characters push it past the limit. The throwing encoder
                // rejects unpaired surrogates with an ArgumentException, which the catch turns
                // into false.
                if (new UTF8Encoding(false, true).GetByteCount(json) > MaximumBytes ||
                    !StrictTokens(json)) return false;
                using (var reader = new StringReader(json))
                using (var json_reader = new JsonTextReader(reader) { MaxDepth = 32,
                    DateParseHandling = DateParseHandling.None }) {
                    var data = JObject.Load(json_reader, new JsonLoadSettings {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    // A successful Read after the object means trailing content, so the proof is
                    // refused. A missing epoch counts as 0, while a present one must be a JSON
                    // integer.
                    if (json_reader.Read() || !Integer(data, "schema", out var schema) ||
                        !Integer(data, "world", out var tested_world) || tested_world != world ||
                        (data["epoch"] != null && !Integer(data, "epoch", out var tested_epoch)) ||
                        (data["epoch"] == null ? 0 : (long)data["epoch"]) != epoch) return false;
                    if (service == "anchor")
                        return schema == 1 && Integer(data, "user", out var tested_user) &&
                               tested_user == user && Integer(data, "id", out var tested_id) &&
                               tested_id == id && Integer(data, "level", out var tested_level) &&
                               tested_level == level && Coordinate(data, "x", x) && Coordinate(data, "y", y) &&
                               Coordinate(data, "z", z);
                    return schema >= 1 && schema <= 2 && data["service"] != null &&
                           data["service"].Type == JTokenType.String &&
                           (string)data["service"] == service && Integer(data, "actorUser", out var actor) &&
                           actor == user && Integer(data, "actorId", out var actor_id) && actor_id == id;
                }
            } catch (JsonException) { return false;
            } catch (ArgumentException) { return false;
            } catch (InvalidCastException) { return false;
            } catch (OverflowException) { return false;
            } catch (FormatException) { return false; }
        }
        /// <summary>
        /// Accepts only JSON integer tokens, so 5.0 or "5" fail. The value stays 0 on failure.
        /// </summary>
        private static bool Integer(JObject data, string key, out long value) {
            value = 0;
            if (data[key] == null || data[key].Type != JTokenType.Integer) return false;
            value = (long)data[key]; return true;
        }
        private static bool Coordinate(JObject data, string key, float expected) {
            var token = data[key];
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
                return false;
            // Integers and floats are both read as double, narrowed to float and compared exactly.
            // For example, 0.1 in the JSON narrows to the same float as an expected 0.1f.
            var number = (double)token;
            var single = (float)number;
            return double.IsFinite(number) && float.IsFinite(single) && single == expected;
        }
        /// <summary>
        /// Lexical pre-check that keeps to JSON tokens: the four JSON whitespace characters,
        /// double-quoted strings with valid escapes, the literals true, false and null, and
        /// JSON-format numbers. It also refuses a comma right before a closing bracket, as in [1,].
        /// Nesting and separator order are left to the parser.
        /// </summary>
        internal static bool StrictTokens(string json) {
            char last='\0';
            for(int i=0;i<json.Length;i++){
                var c=json[i];
                if(c==' '||c=='\t'||c=='\n'||c=='\r'){continue;}
                if(c=='"'){
                    bool closed=false;
                    while((++i)<json.Length){
                        c=json[i];
                        if(c=='"'){closed=true;break;}
                        // Raw control characters below space must be escaped inside strings.
                        if(c<' '){return false;}
                        if(c=='\\'){
                            if((++i)>=json.Length){return false;}
                            c=json[i];
                            if(c=='u'){
                                for(int n=0;n<4;n++){if((++i)>=json.Length||!Uri.IsHexDigit(json[i])){return false;}}
                            } else if(c!='"'&&c!='/'&&c!='\\'&&c!='b'&&c!='f'&&c!='n'&&c!='r'&&c!='t'){
                                return false;
                            }
                        }
                    }
                    if(!closed){return false;}
                    last='"';
                    continue;
                }
                if(c==','||c==':'||c=='['||c=='{'){
                    last=c;continue;
                }
                if(c==']'||c=='}'){
                    if(last==','){return false;}
                    last=c;continue;
                }
                if(c=='t'||c=='f'||c=='n'){
                    var word=c=='t'?"true":(c=='f'?"false":"null");
                    // Only the exact lowercase word matches. Text after it, as in nullx, then
                    // reaches the number branch and fails.
                    if(i+word.Length>json.Length||String.CompareOrdinal(json,i,word,0,word.Length)!=0)
                    {return false;}
                    i+=word.Length-1;last='v';continue;
                }
                var start=i;
                if(c=='-'){if((++i)>=json.Length){return false;}}
                // A leading 0 takes no further digits, so 01 stops at the 1 and fails the
                // delimiter check below. Words such as NaN or Infinity fail here.
                if(json[i]=='0'){i++;}
                else if(json[i]>='1'&&json[i]<='9'){
                    while(i<json.Length&&json[i]>='0'&&json[i]<='9'){i++;}
                } else {return false;}
                if(i<json.Length&&json[i]=='.'){
                    var fraction=++i;
                    while(i<json.Length&&json[i]>='0'&&json[i]<='9'){i++;}
                    if(i==fraction){return false;}
                }
                if(i<json.Length&&(json[i]=='E'||json[i]=='e')){
                    i++; if(i<json.Length&&(json[i]=='+'||json[i]=='-')){i++;}
                    var exponent=i;
                    while(i<json.Length&&json[i]>='0'&&json[i]<='9'){i++;}
                    if(i==exponent){return false;}
                }
                if(i<json.Length&&
                   (json[i]!=','&&json[i]!=']'&&json[i]!='}'&&json[i]!=' '&&json[i]!='\t'&&
                    json[i]!='\n'&&json[i]!='\r')){return false;}
                // The index steps back one because the for loop advances it past the last
                // character of the number.
                if(i==start){return false;}i--;last='v';
            }
            return true;
        }
    }
}
