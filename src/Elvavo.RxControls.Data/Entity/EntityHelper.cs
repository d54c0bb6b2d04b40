/*
 * Reflection helpers for entity objects that read, write and resolve dotted property paths such as
 * "Order.Customer.Name". Reads go through compiled accessors cached per runtime type and path.
 * Writes convert values to the property type. Values can be compared and lists filtered by
 * conditions like "=5", ">100" or a substring. A small template engine resolves if(condition)true
 * else false blocks, filling {path} placeholders from a row object through the same cached reader.
 * All state is static and shared across threads: the accessor cache and two counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data;
namespace Elvavo.RxControls.Data.Entity
{
    public class EntityHelper
    {
        /// <summary>
        /// Updated with Interlocked in GetPropValue and read by GetPerformanceStats.
        /// </summary>
        static long _cacheHits;
        static long _cacheMisses;

        public static string GetPerformanceStats()
        {
            long total = _cacheHits + _cacheMisses;
            // Percentage of lookups served from the cache, e.g. 3 hits and 1 miss give 75.00. Zero
            // lookups report 0 instead of dividing by zero.
            double hitRatio = total > 0 ? (_cacheHits / (double)total) * 100 : 0;
            return $"캐시 히트: {_cacheHits}, 미스: {_cacheMisses}, 히트율: {hitRatio:F2}%";
        }

        public static object GetPropValue(object obj, string path)
        {
            if (obj == null || string.IsNullOrEmpty(path)) return null;

            // The key includes the runtime type name, so the same path on different types gets
            // separate accessors.
            string cacheKey = $"{obj.GetType().FullName}.{path}";
            if (_accessorCache.TryGetValue
        (cacheKey, out var accessor))
            {
                Interlocked.Increment(ref _cacheHits);
                return accessor(obj);
                
            }
            else
            {
                // A miss is counted even if another thread adds the key first. GetOrAdd's factory
                // may run more than once under contention, and only one result is kept.
                Interlocked.Increment(ref _cacheMisses);
                // 캐시가 없으면 속성 접근 함수를 생성하고 캐시에 저장 후 실행
                var createdAccessor = _accessorCache.GetOrAdd(cacheKey, _ => CreatePropertyAccessor(obj.GetType(), path));
                return createdAccessor(obj);
            }
        }
        /// <summary>
        /// Entries are never removed, so the cache grows with each distinct type and path pair.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Func<object, object>> _accessorCache = new ConcurrentDictionary<string, Func<object, object>>();

        /// <summary>
        /// Each segment wraps the previous expression in a test: if that result is null it yields
        /// null, otherwise it reads the next property, boxed to object. E.g. "Customer.Name" gives
        /// null when either obj or Customer is null. Lookups use declared property types, so a
        /// property that exists only on a runtime subtype gives an accessor that always returns
        /// null. Blank segments, as in "A..B", are skipped.
        /// </summary>
        private static Func<object, object> CreatePropertyAccessor(Type type, string path)
        {
            // path가 비어있으면 null 값 반환
            if (string.IsNullOrEmpty(path)) return _ => null;

            // path를 "."로 나누어 배열로 변환
            var paths = path.Split('.').Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();

            // obj 객체를 파라미터로 받아서 표현식 생성
            var sourceParam = Expression.Parameter(typeof(object), "obj"); // obj를 object 타입으로 받음
            Expression expBody = Expression.Convert(sourceParam, type); // obj를 실제 타입으로 변환

            // path 배열을 반복하며 속성에 접근
            foreach (var p in paths)
            {
                // Names match case-sensitively. A missing segment yields a constant-null accessor,
                // which is cached like any other.
                var prop = type.GetProperty(p);

                // 속성이 없으면 null 반환
                if (prop == null) return _ => null;

                // 속성 접근 표현식 생성 (속성이 null이면 null 반환)
                expBody = Expression.Condition(
                    Expression.Equal(expBody, Expression.Constant(null, expBody.Type)),
                    Expression.Constant(null, typeof(object)), // 속성이 null이면 null 반환
                    Expression.Convert(Expression.Property(Expression.Convert(expBody, prop.DeclaringType), prop), typeof(object)) // 속성 값을 object로 변환
                );

                // 다음 경로의 타입을 업데이트
                type = prop.PropertyType;
            }

            // 마지막 표현식을 Func<object, object> 형태로 변환 후 반환
            var convertedResult = Expression.Convert(expBody, typeof(object));

            // 최종적으로 Expression을 Lambda로 만들어서 Func<object, object>로 반환
            return Expression.Lambda<Func<object, object>>(convertedResult, sourceParam).Compile();
        }

        /// <summary>
        /// Walks the intermediate segments through actual values, moving on to each declared
        /// property type. Returns null when obj or name is empty or an intermediate value is null.
        /// An intermediate name that does not exist makes GetProperty return null, so the call
        /// throws. The last name is matched exactly among public properties.
        /// </summary>
        public static PropertyInfo GetProp(object obj, string name)
        {
            if (obj == null) return null;
            if (string.IsNullOrEmpty(name)) return null;

            List<string> props = name.Split('.').ToList();
            string targetFieldName = props.Last();
            props.RemoveAt(props.Count - 1);

            Type type = obj.GetType();
            object currentObject = obj;

            foreach (var p in props)
            {
                var value = type.GetProperty(p).GetValue(currentObject);
                type = type.GetProperty(p).PropertyType;
                currentObject = value;

                if (currentObject == null) return null;
            }

            var result = type.GetProperties().Where(x => x.Name.Equals(targetFieldName)).FirstOrDefault();
            return result;
        }
        /// <summary>
        /// Walks declared property types without an instance. Any failure, including a null name or
        /// an unknown intermediate, returns null.
        /// </summary>
        public static PropertyInfo GetProp(Type type, string name)
        {
            try
            {
                List<string> props = name.Split('.').ToList();
                string targetFieldName = props.Last();
                props.RemoveAt(props.Count - 1);

                Type tObj = type;

                foreach (var p in props)
                {

                    tObj = tObj.GetProperty(p).PropertyType;
                }
                var result = tObj.GetProperties().Where(x => x.Name.Equals(targetFieldName)).FirstOrDefault();
                return result;
            }
            catch { return null; }
        }

        public static List<EntityJoinAttribute> GetPropJoinInfo(Type type, string name)
        {
            return GetPropJoinInfo(type.GetProperty(name));
        }

        /// <summary>
        /// Returns an empty list rather than null; the guard looks for an attribute of exactly this
        /// type.
        /// </summary>
        public static List<EntityJoinAttribute> GetPropJoinInfo(PropertyInfo prop)
        {
            List<EntityJoinAttribute> results = new List<EntityJoinAttribute>();
            if (prop.GetCustomAttributes(false).Any(x => x.GetType() == typeof(EntityJoinAttribute)))
            {
                foreach (EntityJoinAttribute joinAttr in prop.GetCustomAttributes<EntityJoinAttribute>())
                {
                    results.Add(joinAttr);
                }
            }
            return results;
        }

        /// <summary>
        /// Writes val to the last segment of the path. Returns without writing when obj or name is
        /// empty, an intermediate value is null, or the target property is not found. String
        /// targets get val's text; numeric targets given empty text get null or zero. Anything else
        /// goes through ConvertType, which can throw InvalidCastException.
        /// </summary>
        public static void SetPropValue(object obj, string name, object val)
        {
            if (obj == null) return;
            if (string.IsNullOrEmpty(name)) return;

            List<string> props = name.Split('.').ToList();
            string targetFieldName = props.Last();
            props.RemoveAt(props.Count - 1);

            Type type = obj.GetType();
            object currentObject = obj;
            foreach (var p in props)
            {

                currentObject = type.GetProperty(p).GetValue(currentObject);
                type = type.GetProperty(p).PropertyType;
                if (currentObject == null) return;
            }

            var pi = type.GetProperties().Where(x => x.Name.Equals(targetFieldName)).FirstOrDefault();
            if (pi != null && currentObject != null)
            {
                // Bools become lowercase "true"/"false" here; other values use their ToString.
                if (pi.PropertyType.Name == "String")
                {
                    var conv = (val != null ? _SetPropValueForString(val) : val);
                    if (conv != null)
                    {
                        pi.SetValue(currentObject, conv.ToString());
                    }
                    else
                    {
                        pi.SetValue(currentObject, null);
                    }
                }
                else
                {
                    // Convert.ToString(null) is empty, so a null val also lands here, e.g. "" into
                    // int gives 0 and into int? gives null.
                    if (Convert.ToString(val).IsNullOrEmpty() && IsNumericType(pi.PropertyType))
                    {
                        if (Nullable.GetUnderlyingType(pi.PropertyType) != null)
                        {
                            pi.SetValue(currentObject, null);
                        }
                        else
                        {
                            if (pi.PropertyType.Name.Contains("Decimal"))
                            {
                                pi.SetValue(currentObject, Decimal.Zero);
                            }
                            else
                            {
                                // Turns a boxed int zero into the property's type, e.g. 0L for
                                // long.
                                pi.SetValue(currentObject, Convert.ChangeType(0, pi.PropertyType));
                            }
                        }
                    }
                    else
                    {
                        object saveVal = ConvertType(val, pi.PropertyType);
                        pi.SetValue(currentObject, saveVal);
                    }
                }
            }
        }
        /// <summary>
        /// The caller guarantees a non-null value.
        /// </summary>
        public static object _SetPropValueForString(object value)
        {
            if (value.GetType() == typeof(bool))
            {
                return (bool)value == true ? "true" : "false";
            }
            return value;
        }

        /// <summary>
        /// Scans every loaded assembly on each call, skipping those whose name contains "Telerik.".
        /// Keeps the loadable types when some fail to load. Returns the first class with that exact
        /// full name, or null on any error.
        /// </summary>
        public static Type GetTypeFromFullName(string full)
        {
            try
            {
                var result = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.FullName.Contains("Telerik.")).SelectMany(t => { try { return t.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } }).Where(t => t.IsClass && t.FullName == full).FirstOrDefault();
                return result;
            }catch(Exception ex)
            {
                return null;
            }
               
        }

        /// <summary>
        /// Returns fields of the type reached by every segment except the last, which is ignored.
        /// E.g. "Order.Customer.Name" yields the fields of Customer's declared type, and a single
        /// segment yields entityType's own. A null entityType returns null only when there are no
        /// intermediate segments.
        /// </summary>
        public static List<EntityFieldnfo> GetEntityFields(string entity, Type entityType)
        {
            if (string.IsNullOrEmpty(entity)) return null;

            List<string> props = entity.Split('.').ToList();
            string targetFieldName = props.Last();
            props.RemoveAt(props.Count - 1);

            Type type = entityType;

            foreach (var p in props)
            {
                type = type.GetProperty(p).PropertyType;
            }
            if (type != null)
            {
                return type.GetEntityFieldInfo(true);
            }

            return null;
        }
        /// <summary>
        /// An unknown full name reaches the overload above as a null type.
        /// </summary>
        public static List<EntityFieldnfo> GetEntityFields(string entity, string fullname)
        {
            return GetEntityFields(entity, EntityHelper.GetTypeFromFullName(fullname));
        }

        /// <summary>
        /// E.g. "Order.Customer.Name" gives "Name"; a path without dots is returned whole.
        /// </summary>
        public static string GetFieldName(string entity)
        {
            List<string> parts = entity.Split('.').ToList();
            string actualFieldName = parts.Last();
            return actualFieldName;
        }
        public static PropertyInfo[] _GetTargetField(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty);
        }

        public static string CreateUniqueString()
        {
            // A GUID's 16 bytes encode to 24 Base64 characters ending in "==". Stripping padding,
            // '+' and '/' leaves at most 22 letters and digits.
            string uuid = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                        .Replace("=", "")
                        .Replace("+", "")
                        .Replace("/", "");


            return uuid;
        }


        /// <summary>
        /// Resolves one segment at a time, so each step uses the runtime type of the previous
        /// value. Null at any step, including the last, or any exception such as a null path,
        /// yields null.
        /// </summary>
        public object GetPathPropValue(object obj, string path)
        {
            try
            {
                string[] keys = path.Split('.');
                foreach (string key in keys)
                {
                    obj = GetPropValue(obj, key);
                    if (obj == null) throw new Exception("null");
                }
                return obj;
            }
            catch (Exception ex)
            {
                return null;
            }

        }

        //속성이 서로 맞는지 확인 합니다.
        public static bool AreValuesEqual(object fr_item, object to_item, string propName)
        {
            // Equals on the boxed values means int 1 and long 1 are not equal.
            object frValue = GetPropValue(fr_item, propName);
            object toValue = GetPropValue(to_item, propName);

            if (frValue == null && toValue == null) return true;
            if (frValue == null || toValue == null) return false;

            return frValue.Equals(toValue);
        }
        public static bool AreValuesEqual(object frValue, object toValue)
        {
            if (frValue == null && toValue == null) return true;
            if (frValue == null || toValue == null) return false;

            return frValue.Equals(toValue);
        }
        /// <summary>
        /// Hashes null to 0, so two nulls compare equal and hash alike.
        /// </summary>
        public class ObjectEqualityComparer : IEqualityComparer<object>
        {
            public bool Equals(object x, object y)
            {
                return AreValuesEqual(x, y);
            }

            public int GetHashCode(object obj)
            {
                return obj != null ? obj.GetHashCode() : 0;
            }
        }
        public static bool AreCollectionsEqual(IEnumerable<object> collection1, IEnumerable<object> collection2)
        {
            if (collection1 == null && collection2 == null) return true;
            if (collection1 == null || collection2 == null) return false;

            // Order-sensitive: compares position by position and requires equal length.
            return collection1.SequenceEqual(collection2, new ObjectEqualityComparer());
        }


        /// <summary>
        /// For Nullable&lt;T&gt; targets, null or empty text returns null; otherwise the value
        /// converts to T. A null value gives default for value types (0 for int) and null for
        /// reference types. A class instance for which IsString() is false is returned unchanged.
        /// Other values go through Convert.ChangeType, e.g. "12" to int gives 12. Failures are
        /// rethrown as InvalidCastException wrapping the original.
        /// </summary>
        public static object ConvertType(object value, Type conversion)
        {
            Type t = conversion;

            // Null 처리
            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                    return null;

                t = Nullable.GetUnderlyingType(t);
            }

            try
            {
                if (value == null)
                {
                    return t.IsValueType ? Activator.CreateInstance(t) : null;
                }

                if (!value.IsString() && value.GetType().IsClass)
                {
                    return value;
                }

                return Convert.ChangeType(value, t);
            }
            catch (Exception ex)
            {
                throw new InvalidCastException($"값 '{value}'를 타입 '{t.Name}'으로 변환할 수 없습니다.", ex);
            }
        }

        /// <summary>
        /// Nullable numerics are listed because Type.GetTypeCode returns Object for
        /// Nullable&lt;T&gt;. Enums report their underlying type's code, so they count as numeric;
        /// Char and Boolean do not.
        /// </summary>
        public static bool IsNumericType(Type type)
        {
            if (type == typeof(short?) ||
                type == typeof(int?) ||
                type == typeof(long?) ||
                type == typeof(decimal?) ||
                type == typeof(double?) ||
                type == typeof(float?) ||
                type == typeof(ushort?) ||
                type == typeof(uint?) ||
                type == typeof(ulong?) ||
                type == typeof(byte?) ||
                type == typeof(sbyte?))
                return true;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// The first test is reference equality, so boxed values move on to the later checks.
        /// Same-type values use CompareTo, or Equals when not IComparable. Different types compare
        /// their ToString text, e.g. int 5 and long 5 both give "5" and are equal.
        /// </summary>
        public static bool ValueEquals(object value1, object value2)
        {
            // 값 타입 또는 문자열인 경우 -> 대부분 비교 가능
            if (value1 == value2) return true;

            // NULL 체크
            if (value1 == null || value2 == null) return false;

            // 데이터 타입 체크 후 비교
            if (value1.GetType() == value2.GetType())
            {
                // 특정 타입별 Cast 후 비교
                var comparableValue1 = value1 as IComparable;
                var comparableValue2 = value2 as IComparable;

                if (comparableValue1 != null && comparableValue2 != null)
                {
                    return comparableValue1.CompareTo(comparableValue2) == 0;
                }

                // 그 외 비교 (참조 타입 포함)
                return value1.Equals(value2);
            }

            // 서로 다른 타입이더라도 문자열로 비교
            return value1.ToString() == value2.ToString();
        }

        /// <summary>
        /// Each condition narrows the previous result, so items must match all of them. With no
        /// conditions the same list instance is returned.
        /// </summary>
        public static IList<T> Filter<T>(IList<T> items, IList<EntityFilterCondition> conditions)
        {
            var result = items;
            foreach (var condition in conditions)
            {
                result = result.Where(item => MatchesCondition(item, condition)).ToList();
            }
            return result;
        }

        /// <summary>
        /// With no conditions the input sequence itself is returned, not enumerated.
        /// </summary>
        public static IEnumerable<object> Filter(IEnumerable<object> items, IList<EntityFilterCondition> conditions)
        {
            var result = items;
            foreach (var condition in conditions)
            {
                result = result.Where(item => MatchesCondition(item, condition)).ToList();
            }
            return result;
        }

        private static bool MatchesCondition(object item, EntityFilterCondition filterCondition)
        {
            var propertyValue = GetPropValue(item, filterCondition.FieldName);
            // FieldName may be a dotted path; a null value at its end never matches.
            if (propertyValue == null) return false;


            return MatchesCondition(propertyValue, filterCondition.Condition);
        }

        /// <summary>
        /// Strings match on a case-insensitive substring, int and decimal on CompareValue's
        /// operator form, and DateTime on calendar date. Other types, or an unparsable date
        /// condition, give false.
        /// </summary>
        private static bool MatchesCondition(object propertyValue, string condition)
        {
            if (propertyValue is string stringValue)
            {
                return stringValue.IndexOf(condition, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (propertyValue is int intValue)
            {
                return CompareValue(intValue, condition);
            }

            if (propertyValue is decimal decimalValue)
            {
                return CompareValue(decimalValue, condition);
            }

            if (propertyValue is DateTime dateTimeValue)
            {
                // "20250305" 형식의 문자열을 DateTime으로 변환하여 비교
                if (DateTime.TryParseExact(condition, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) || DateTime.TryParse(condition, out parsedDate))
                {
                    // Time of day is ignored on both sides; the fallback parse uses the current
                    // culture.
                    return dateTimeValue.Date == parsedDate.Date;
                }
            }

            var nullableInt = propertyValue as int?;
            if (nullableInt.HasValue)
            {
                return CompareValue(nullableInt.Value, condition);
            }

            var nullableDecimal = propertyValue as decimal?;
            if (nullableDecimal.HasValue)
            {
                return CompareValue(nullableDecimal.Value, condition);
            }

            var nullableDate = propertyValue as DateTime?;
            if (nullableDate.HasValue)
            {
                if (DateTime.TryParseExact(condition, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) || DateTime.TryParse(condition, out parsedDate))
                {
                    return nullableDate.Value.Date == parsedDate.Date;
                }
            }

            return false;
        }


        /// <summary>
        /// The first character after trimming is the operator and the trimmed rest the operand,
        /// e.g. "&gt; 100" with 150 gives true. "100" (no operator) or "&gt;=5" (operand "=5" fails
        /// to parse) gives false. An empty condition makes condition[0] throw.
        /// </summary>
        private static bool CompareValue<T>(T value, string condition) where T : struct, IComparable<T>
        {
            condition = condition.Trim();
            char op = condition[0];
            string operandStr = condition.Substring(1).Trim();

            if (op == '=')
            {
                if (TryParse(operandStr, out T operand))
                {
                    return value.CompareTo(operand) == 0;
                }
            }
            else if (op == '>' || op == '<')
            {
                if (TryParse(operandStr, out T operand))
                {
                    return op == '>' ? value.CompareTo(operand) > 0 : value.CompareTo(operand) < 0;
                }
            }
            return false;
        }
        /// <summary>
        /// Boxing through object lets each concrete parse result become T. Parsing uses the current
        /// culture; any other T gives default and false.
        /// </summary>
        private static bool TryParse<T>(string value, out T result) where T : struct
        {
            if (typeof(T) == typeof(int))
            {
                bool success = int.TryParse(value, out int tempResult);
                result = (T)(object)tempResult;
                return success;
            }
            if (typeof(T) == typeof(decimal))
            {
                bool success = decimal.TryParse(value, out decimal tempResult);
                result = (T)(object)tempResult;
                return success;
            }
            if (typeof(T) == typeof(DateTime))
            {
                bool success = DateTime.TryParse(value, out DateTime tempResult);
                result = (T)(object)tempResult;
                return success;
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// 문자열 템플릿의 if-else 조건식을 행 데이터로 평가하여 선택된 템플릿으로 대체합니다.
        /// 조건식 안의 플레이스홀더는 평가 전에 실제 데이터로 대체됩니다.
        /// </summary>
        /// <param name="template">플레이스홀더가 포함된 템플릿 문자열</param>
        /// <param name="rowData">플레이스홀더를 실제 데이터로 대체할 객체</param>
        /// <returns>조건식이 선택된 템플릿으로 대체된 문자열</returns>
        public static string ParserEvaluate(string template, object rowData)
        {
            // 템플릿을 분석하여 조건식을 추출
            var match = ParseTemplate(template);

            // 추출된 조건식을 순차적으로 처리하여 템플릿을 평가
            foreach (var (fullMatch, condition, trueTemplate, falseTemplate) in match)
            {
                // 조건식을 평가하기 전에 플레이스홀더를 실제 데이터로 대체
                string evaluatableCondition = ReplacePlaceholders(condition, rowData);
                // Writes every substituted condition to standard output.
                Console.WriteLine("Condition Before Evaluation: " + evaluatableCondition);

                // 대체된 조건식을 평가하여 참/거짓 여부 확인
                string selectedTemplate = EvaluateCondition(evaluatableCondition)
                    ? trueTemplate  // 참이면 참값 템플릿 사용
                    : falseTemplate; // 거짓이면 거짓값 템플릿 사용

                // 원본 템플릿의 해당 조건식을 선택된 템플릿으로 대체
                template = template.Replace(fullMatch, selectedTemplate);
            }
            // string.Replace swaps every identical copy of a block at once; text without "if("
            // comes back unchanged.
            return template;
        }

        // 템플릿 문자열을 분석하여 if-else 조건식과 그 조건, 참/거짓 값을 추출
        private static List<(string fullMatch, string condition, string trueTemplate, string falseTemplate)> ParseTemplate(string template)
        {
            // 추출된 조건식의 정보를 저장하는 리스트
            var matches = new List<(string fullMatch, string condition, string trueTemplate, string falseTemplate)>();
            // E.g. "if({Age} > 20)Adult else Minor" gives condition "{Age} > 20", true text
            // "Adult" and false text "Minor". The false text runs to the next "if(" or the end, so
            // literal text after a block joins its else branch.
            int index = 0;

            // 템플릿 내에서 "if("를 찾아서 처리
            while ((index = template.IndexOf("if(", index)) != -1)
            {
                int conditionStart = index + 3; // "if(" 다음 인덱스
                // Passing the '(' index lets nested parentheses in the condition balance.
                int conditionEnd = FindMatchingParenthesis(template, conditionStart - 1); // 조건문의 끝 인덱스
                if (conditionEnd == -1) throw new Exception("조건식 종료를 찾을 수 없습니다.");

                // 조건문 추출
                string condition = template.Substring(conditionStart, conditionEnd - conditionStart).Trim();

                // "else" 부분 찾기
                int elseIndex = template.IndexOf("else", conditionEnd);
                // Found by plain search, so the word else inside the true text ends that text
                // there.
                if (elseIndex == -1) throw new Exception("else를 찾을 수 없습니다.");

                // "if"와 "else"의 참/거짓 템플릿 추출
                string trueTemplate = template.Substring(conditionEnd + 1, elseIndex - conditionEnd - 1).Trim(); // if 부분
                string falseTemplate = ExtractFalseTemplate(template, elseIndex); // else 부분

                // 조건식과 추출된 템플릿을 포함하는 정보를 리스트에 추가
                int falseEnd = template.IndexOf(falseTemplate, elseIndex + 4) + falseTemplate.Length;
                // The full match spans "if(" through the trimmed false text, which is what gets
                // replaced.
                string fullMatch = template.Substring(index, falseEnd - index);
                matches.Add((fullMatch, condition, trueTemplate, falseTemplate));

                // 다음 위치에서 계속 처리
                index = elseIndex + 4;
            }

            return matches;
        }

        // 조건문의 끝 부분을 찾기 위한 함수
        private static int FindMatchingParenthesis(string template, int startIndex)
        {
            // startIndex must be on '(' so depth starts at 1. E.g. "if((a)==b)" from index 2
            // returns 9.
            int depth = 0;
            for (int i = startIndex; i < template.Length; i++)
            {
                if (template[i] == '(') depth++;
                if (template[i] == ')') depth--;
                if (depth == 0) return i;
            }
            return -1; // 조건식의 끝을 찾지 못한 경우
        }

        // "else" 뒤에 나오는 거짓 템플릿을 추출하는 함수
        private static string ExtractFalseTemplate(string template, int elseIndex)
        {
            // Skips the four characters of "else".
            int elseEnd = elseIndex + 4;
            int nextIfIndex = template.IndexOf("if(", elseEnd);
            if (nextIfIndex == -1) nextIfIndex = template.Length;

            return template.Substring(elseEnd, nextIfIndex - elseEnd).Trim();
        }

        // 조건식 내 플레이스홀더를 실제 값으로 대체하는 함수
        private static string ReplacePlaceholders(string condition, object rowData)
        {
            // Each placeholder becomes the value's text, or empty when the path does not resolve.
            // E.g. "{Age} > 20" with Age 25 becomes "25 > 20".
            var matches = Regex.Matches(condition, @"\{([A-Za-z0-9_.()]+)\}");

            foreach (Match match in matches)
            {
                string placeholder = match.Groups[0].Value;
                string propertyPath = match.Groups[1].Value;

                // GetPropValue는 주어진 객체에서 속성 값을 가져오는 함수
                object propertyValue = EntityHelper.GetPropValue(rowData, propertyPath);

                // 대체할 값이 있으면 그 값을 가져오고, 없으면 빈 문자열로 대체
                string replacementValue = propertyValue?.ToString() ?? string.Empty;
                condition = condition.Replace(placeholder, replacementValue);
            }

            return condition;
        }

        // 조건식 평가 함수: 조건식을 처리하고 그 결과(참/거짓)를 반환
        private static bool EvaluateCondition(string condition)
        {
            // 정규식을 사용하여 조건식을 분석
            var match = Regex.Match(condition, @"^(.*?)\s*([=!><]+)\s*""?([^""]*)""?$");
            // The lazy left side stops at the first run of =, !, > or < characters, and only the
            // right side loses its quotes. E.g. Y == "Y" splits into Y, ==, Y. Operators such as
            // >= or = throw NotSupportedException.
            if (!match.Success) throw new ArgumentException("Invalid condition: " + condition);

            string left = match.Groups[1].Value;  // 조건식의 왼쪽 값
            string op = match.Groups[2].Value;    // 비교 연산자
            string right = match.Groups[3].Value; // 조건식의 오른쪽 값

            // 조건식을 처리하여 비교 연산을 수행
            switch (op)
            {
                case "==":
                    return left == right;

                case "!=":
                    return left != right;

                case ">":
                    // Both sides must parse as doubles in the current culture; an empty left from
                    // an unresolved placeholder gives false.
                    if (double.TryParse(left, out var leftNum) && double.TryParse(right, out var rightNum))
                        return leftNum > rightNum;
                    break;

                case "<":
                    if (double.TryParse(left, out leftNum) && double.TryParse(right, out rightNum))
                        return leftNum < rightNum;
                    break;

                default:
                    throw new NotSupportedException($"Operator {op} is not supported");
            }

            return false; // 조건식이 만족되지 않으면 false 반환
        }
    }
}
