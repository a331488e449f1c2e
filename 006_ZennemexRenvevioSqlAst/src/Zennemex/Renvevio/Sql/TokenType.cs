/*
 * Token kinds grouped into separate numeric ranges: core keywords count up from 1, extended
 * identifier tokens start at 1000, and Chinese keywords start at 2000.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql
{
   public enum TokenType
   {
      NONE = 0,
      SELECT = 1,
      /// <summary>
      /// Members without an explicit value continue from the one before, so DELETE is 2 and WHEN
      /// ends at 26.
      /// </summary>
      DELETE,
      INSERT,
      UPDATE,
      FROM,
      HAVING,
      WHERE,
      ORDER,
      BY,
      GROUP,
      INTO,
      AS,
      SET,
      NULL,
      NOT,
      DISTINCT,
      LIKE,
      IN,
      BETWEEN,
      AND,
      OR,
      THEN,
      CASE,
      ELSE,
      END,
      WHEN,
      // identifier token
      ExtendStart = 1000,
      /// <summary>
      /// Implicitly 1001, the value right after ExtendStart.
      /// </summary>
      THIS,
      // Chinese keywords
      ExtendZhCn = 2000,
      /// <summary>
      /// These continue from 2001, so CN_THIS is 2001 and CN_SYS is 2002.
      /// </summary>
      CN_THIS, CN_SYS, CN_AND, CN_ASC, CN_BETWEEN, CN_DESC, CN_IN, CN_LIKE, CN_NOT, CN_NOT_IN, CN_NOT_NULL, CN_NULL, CN_OR, CN_PI,
      CN_AVG, CN_COUNT, CN_COUNT_DISTINCT, CN_MAX, CN_MIN, CN_SUM,CN_CAST, CN_CONVERT_S, CN_CONVERT_T   

   }
}
