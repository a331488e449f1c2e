/*
 * Token contract with Java-style getter and setter methods for column, line, file name and text,
 * plus an integer Type property.
 */
namespace Zennemex.Renvevio.Sql.Antlr
{
   using System;

   public interface IToken
   {
      int getColumn();
      void setColumn(int c);
      int getLine();
      void setLine(int l);
      String getFilename();
      void setFilename(String name);
      String getText();
      void setText(String t);
      int Type
      {
         get;
         set;
      }
   }
}
