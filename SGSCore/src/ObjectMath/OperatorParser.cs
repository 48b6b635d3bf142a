/*
 * Turns a text formula into a tree of AbstractOperator objects in three passes. First a regex
 * splits the lowered text into tokens. Next the tokens are walked with a current-node cursor to
 * build a tree of ParseNode objects. Last, OperatorFromNode converts that tree recursively into
 * operators. A keyword such as max or sum followed by "(" becomes a node for that operator, "("
 * and ")" move the cursor down and up, and an infix sign labels the current node with its
 * operator. Leaves hold stat names or numbers, and parameter counts are checked per operator type
 * during conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SGSCore.ObjectMath
{
  public static class OperatorParser
  {
    /// <summary>
    /// Node of the intermediate parse tree: content holds the token text, objectMathType the
    /// operator class chosen for it, and children its operands in the order they appeared.
    /// </summary>
    private class ParseNode
    {
      private ParseNode parent = null;
      public string content;
      public Type objectMathType;
      public List<ParseNode> children = new List<ParseNode>();
      public int index;

      /// <summary>
      /// Returns the node itself when it has no parent, so a ")" at the top level leaves the cursor
      /// on the root instead of setting it to null.
      /// </summary>
      public ParseNode Parent { get => parent == null ? this : parent; set => parent = value; }
      /// <summary>
      /// True when a type has been assigned.
      /// </summary>
      public bool HasType => objectMathType != null;
      public override string ToString()
      {
        return $"`{content}` {objectMathType}";
      }
      /// <summary>
      /// Renders the subtree one node per line, and each parent replaces its children's newlines
      /// again, so depth adds one "| " prefix: a with child b and grandchild c gives lines "a", "|
      /// b", "| | c", each followed by its type.
      /// </summary>
      public string ToIndentedString(string indent = "\n| ")
      {
        string newLine = "\n";
        string str = $"{content} ({objectMathType})" + (children.Count > 0 ? newLine + string.Join(newLine, children.Select(x => x.ToIndentedString("\n| "))) : "");
        str = str.Replace(newLine, indent);
        return str;
      }

      /// <summary>
      /// Lets a ParseNode be passed where an operator is expected by converting its whole subtree
      /// through OperatorFromNode; the two-operand constructors in OperatorFromNode rely on this.
      /// </summary>
      public static implicit operator AbstractOperator(ParseNode p) => OperatorFromNode(p);
    }
    /// <summary>
    /// One lexical unit; index is its position among all regex matches, counting the
    /// whitespace-only matches that were skipped.
    /// </summary>
    private class Token
    {
      public string content;
      public TokenType type;
      public int index;

      public override string ToString()
      {
        return $"`{content}` {type} index: {index}";
      }
    }
    /// <summary>
    /// MoveToChild and MoveToParent are the parentheses, PrependOperator is a keyword written
    /// before "(", InPlaceOperator is an infix sign and ArraySeparator is the comma.
    /// </summary>
    protected enum TokenType
    {
      None,
      PrependOperator,
      Parameter,
      MoveToChild,
      MoveToParent,
      InPlaceOperator,
      ArraySeparator,
      IntegerLiteral,
      DecimalLiteral,
    }
    /// <summary>
    /// Pairs the way a symbol or keyword moves the parse with the operator class it names; the
    /// parentheses and the comma carry no class.
    /// </summary>
    private struct TokenMatch
    {
      public TokenType tokenType;
      public Type objectMathType;

      public TokenMatch(TokenType tokenType, Type objectMathType)
      {
        this.tokenType = tokenType;
        this.objectMathType = objectMathType;
      }

      public override string ToString()
      {
        return $"TokenType: {tokenType} ObjectMath type: {objectMathType}";
      }
    }
    /// <summary>
    /// True for empty text or text made only of the digits 0 to 9; a sign, a dot or any other
    /// character makes it false, so "-2" and "2.5" go on to decimal parsing.
    /// </summary>
    static bool IsDigitsOnly(string str)
    {
      foreach (char c in str)
      {
        if (c < '0' || c > '9')
          return false;
      }
      return true;
    }


    /// <summary>
    /// Builds the operator for one node from its class name and recurses into the children through
    /// AllNodesAre or the implicit conversion. The count check runs before any child is read, so
    /// the fixed indexes below stay in range.
    /// </summary>
    private static AbstractOperator OperatorFromNode(ParseNode parseNode)
    {
      AbstractOperator result = null;
      var children = parseNode.children.ToArray();
      int length = children.Length;
      switch (parseNode.objectMathType.Name)
      {
        case "Add":
          CheckParameterCount(2, 2, length, parseNode);
          result = new Add(children[0], children[1]);
          break;
        case "Average":
          CheckParameterCount(2, null, length, parseNode);
          result = new Average(children.AllNodesAre<AbstractOperator>());
          break;
        case "Best":
          CheckParameterCount(1, 1, length, parseNode);
          // Best takes its child's text as the stat name instead of converting that child, so
          // best(strength) reads strength from the owner and from each equipment item.
          if (length == 1)
            result = new Best(children[0].content);
          break;
        case "Divide":
          CheckParameterCount(2, 2, length, parseNode);
          var divValues = children.AllNodesAre<AbstractOperator>();
          result = new Divide(divValues[0], divValues[1]);
          break;
        case "Integer":
          CheckParameterCount(0, 0, length, parseNode);
          // A digit string beyond the int range makes int.Parse throw an OverflowException.
          result = new Integer(int.Parse(parseNode.content));
          break;
        case "Max":
          CheckParameterCount(2, null, length, parseNode);
          result = new Max(children.AllNodesAre<AbstractOperator>());
          break;
        case "Min":
          CheckParameterCount(2, null, length, parseNode);
          result = new Min(children.AllNodesAre<AbstractOperator>());
          break;
        case "Multiply":
          CheckParameterCount(2, 2, length, parseNode);
          var values = children.AllNodesAre<AbstractOperator>();
          result = new Multiply(values[0], values[1]);
          break;
        case "RealNumber":
          CheckParameterCount(0, 0, length, parseNode);
          result = new RealNumber(decimal.Parse(parseNode.content));
          break;
        case "StatRef":
          CheckParameterCount(0, 0, length, parseNode);
          result = new StatRef(parseNode.content);
          break;
        case "Subtract":
          CheckParameterCount(2, 2, length, parseNode);
          var subValues = children.AllNodesAre<AbstractOperator>();
          result = new Subtract(subValues[0], subValues[1]);
          break;
        case "Sum":
          CheckParameterCount(2, null, length, parseNode);
          result = new Sum(children.AllNodesAre<AbstractOperator>());
          break;
        default:
          throw new ArgumentException("type " + parseNode.objectMathType.Name + " not implemented");
      }
      return result;
    }
    /// <summary>
    /// A null bound is not checked: (2, null) accepts two or more, (2, 2) exactly two and (0, 0)
    /// none. For max(a), min 2 against 1 received throws.
    /// </summary>
    private static void CheckParameterCount(int? min, int? max, int received, ParseNode node)
    {
      if (min != null && received < min || max != null && received > max)
      {
        throw new ArgumentException($"Wrong number of parameters in formula. range: {min} to {max} received: {received}. parse node {node}");
      }
    }
    /// <summary>
    /// Converts every node into an operator in order; with uniform set, each node must already
    /// carry exactly type T or the call throws. Every caller in OperatorFromNode leaves uniform
    /// false.
    /// </summary>
    private static T[] AllNodesAre<T>(this ParseNode[] nodes, bool uniform = false) where T : AbstractOperator
    {
      List<T> operators = new List<T>();
      foreach (var x in nodes)
      {
        if (x.objectMathType != typeof(T) && uniform)
        {
          throw new ArgumentException($"All nodes should be of type {typeof(T)}");
        }
        operators.Add((T)OperatorFromNode(x));
      }
      return operators.ToArray();
    }


    /// <summary>
    /// Maps each lowercase symbol or keyword to its token kind and operator class. Tokens are
    /// looked up here after lowering, and both "*" and "×" mean multiply.
    /// </summary>
    static Dictionary<string, TokenMatch> tokenSeparators;

    static OperatorParser()
    {
      tokenSeparators = new Dictionary<string, TokenMatch>()
        {
          { "(", new TokenMatch(TokenType.MoveToChild, null) },
          { ")", new TokenMatch(TokenType.MoveToParent, null) },
          { "+", new TokenMatch(TokenType.InPlaceOperator, typeof(Add)) },
          { "-", new TokenMatch(TokenType.InPlaceOperator, typeof(Subtract))},
          { "*", new TokenMatch(TokenType.InPlaceOperator, typeof(Multiply))},
          { "×", new TokenMatch(TokenType.InPlaceOperator, typeof(Multiply))},
          { "/", new TokenMatch(TokenType.InPlaceOperator, typeof(Divide))},
          { ",", new TokenMatch(TokenType.ArraySeparator, null) },
          { "add", new TokenMatch(TokenType.PrependOperator, typeof(Add)) },
          { "subtract", new TokenMatch(TokenType.PrependOperator, typeof(Subtract)) },
          { "multiply", new TokenMatch(TokenType.PrependOperator, typeof(Multiply)) },
          { "divide", new TokenMatch(TokenType.PrependOperator, typeof(Divide)) },
          { "sum", new TokenMatch(TokenType.PrependOperator, typeof(Sum))},
          { "average", new TokenMatch(TokenType.PrependOperator, typeof(Average))},
          { "best", new TokenMatch(TokenType.PrependOperator, typeof(Best))},
          { "min", new TokenMatch(TokenType.PrependOperator, typeof(Min))},
          { "max", new TokenMatch(TokenType.PrependOperator, typeof(Max))},
        };
    }

    /// <summary>
    /// Backticks are removed before tokenizing, so they never reach a token or a stat name.
    /// </summary>
    public static AbstractOperator ParseTextFormula(string textFormula)
    {
      textFormula = textFormula.Replace("`", "");
      var tokens = TokenizeString(textFormula);
      return OperatorFromTokens(tokens);
    }

    private static List<Token> TokenizeString(string text)
    {
      List<Token> tokens = new List<Token>();
      // The numeric pattern comes first; it takes a leading minus as a sign only where no operand
      // ends just before it, so "5-3" and "a-2" subtract while "max(a, -2)" keeps its -2.
      var pattern = @"(?:(?<![\w\)] *)-)?[\d\.\e]+|[\+\/\*\-\(\)\,\×]|max|sum|Average|divide|add|subtract|multiply|best|[\w ]+";
      // Lowering first makes stat names and keywords case-insensitive; Groups[0] is the whole
      // match of whichever alternative won.
      var splits = Regex.Matches(text.ToLower().Trim(), pattern).OfType<Match>().Select(x => x.Groups[0].Value).ToArray();
      for (var i = 0; i < splits.Length; ++i)
      {
        // The general word alternative also takes the spaces around a word, so "strength + 2"
        // splits into "strength ", "+" and " 2". Trimming gives the bare words, and matches of
        // whitespace only are dropped.
        string word = splits[i].ToLower().Trim();
        if (string.IsNullOrWhiteSpace(word))
          continue;
        TokenType typ = TokenType.None;
        if (tokenSeparators.ContainsKey(word))
          typ = tokenSeparators[word].tokenType;
        else
        {
          // Pure digits give IntegerLiteral. Other text that decimal.TryParse accepts under the
          // current culture, such as "-2", gives DecimalLiteral, and anything else is a stat name.
          if (IsDigitsOnly(word))
          {
            typ = TokenType.IntegerLiteral;
          }
          else if (decimal.TryParse(word, out decimal x))
          {
            typ = TokenType.DecimalLiteral;
          }
          else
          {
            typ = TokenType.Parameter;
          }
        }
        tokens.Add(
          new Token
          {
            content = word,
            type = typ,
            index = i
          });
      }
      return tokens;
    }

    /// <summary>
    /// Walks the tokens once, with rootNode as the top of the tree, currentNode as the node new
    /// operands attach to and a pending keyword waiting for its "(". Commas have no case and only
    /// separate operands, which are appended in order. For "max(a, b)", max is held, "(" creates
    /// the root typed Max, a and b become its children and ")" stays on the root, giving Max(a, b).
    /// </summary>
    private static AbstractOperator OperatorFromTokens(List<Token> tokens)
    {
      ParseNode rootNode = null;
      ParseNode currentNode = null;
      TokenType previousNodeType = TokenType.None;
      Token prependOperator = null;
      foreach (var token in tokens)
      {
        switch (token.type)
        {
          case TokenType.MoveToChild:
            {
              // A "(" opens a node under the cursor, or the root when none exists yet, and takes a
              // pending keyword's type. The keyword is then cleared so it labels only this group.
              var x = new ParseNode();
              if (rootNode == null) rootNode = x;
              if (currentNode == null) currentNode = x;
              else
              {
                currentNode.children.Add(x);
                x.Parent = currentNode;
              }
              if(prependOperator != null)
              {
                  x.content = prependOperator.content;
                  x.objectMathType = tokenSeparators[prependOperator.content].objectMathType;
              }
              prependOperator = null;
              currentNode = x;
              break;
            }
          case TokenType.MoveToParent:
            {
              currentNode = currentNode.Parent;
              break;
            }
          case TokenType.InPlaceOperator:
            {
              // A first operand with no parentheses is the root itself, so it moves under a new
              // root for the operator to label.
              if (currentNode.children.Count == 0 && previousNodeType != TokenType.MoveToChild)
              {
                var x = new ParseNode();
                x.children.Add(currentNode);
                currentNode.Parent = x;
                rootNode = currentNode = x;
              }
              // An infix sign relabels the current node instead of creating one: in "(a + b)" the
              // group node already holds a, so it becomes Add and b joins it as the second child.
              currentNode.content = token.content;
              currentNode.objectMathType = tokenSeparators[token.content].objectMathType;
              break;
            }
          case TokenType.PrependOperator:
            {
              prependOperator = token;
              break;
            }
          case TokenType.Parameter:
          case TokenType.IntegerLiteral:
          case TokenType.DecimalLiteral:
            {
              // For "strength + 2", strength becomes the root, "+" wraps it under a new Add root
              // and 2 attaches there, giving Add(StatRef strength, Integer 2).
              var x = new ParseNode();
              if (rootNode == null) rootNode = x;
              // For a formula with no parentheses the first literal becomes the root, until an
              // operator moves it under a new root; later literals are attached to the current node.
              if (currentNode == null) currentNode = rootNode;
              else
              {
                x.Parent = currentNode;
                currentNode.children.Add(x);
              }
              x.content = token.content;
              if (token.type == TokenType.IntegerLiteral)
              {
                x.objectMathType = typeof(Integer);
              }
              else if (token.type == TokenType.DecimalLiteral)
              {
                x.objectMathType = typeof(RealNumber);
              }
              else
              {
                x.objectMathType = typeof(StatRef);
              }
              break;
            }
        }
        // Recorded after every token so the next infix sign can tell whether it directly follows a
        // "(".
        previousNodeType = token.type;
      }
      // The tree is converted only after all tokens are placed, so a group's operator can be set
      // by a sign that comes after its first operand.
      return OperatorFromNode(rootNode);
    }
  }
}
