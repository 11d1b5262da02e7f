#!/usr/bin/env python3
# Faz as vezes de uma impressora de rede: script "pass_persist" do snmpd que responde aos OIDs da
# impressora (MIBs de impressora, hrDevice, OIDs do fabricante) lidos do seu arquivo de estado.
# O arquivo é relido a cada pedido, então um teste pode subir o contador com o snmpd rodando
# (o "pass" simples guardaria a resposta em cache por um instante).
# Uso (pelo snmpd): snmp-pass.py ESTADO RAIZ; à mão: snmp-pass.py ESTADO RAIZ -g|-n OID
import re, sys

def chave(oid):
    return tuple(int(p) for p in oid.strip().strip(".").split("."))

def responder(estado, raiz, proximo, oid):
    pedido, valores = chave(oid), []
    with open(estado, encoding="utf-8") as f:
        for linha in f:
            partes = linha.strip().split(None, 2)
            if len(partes) >= 2 and re.fullmatch(r"\.?\d+(\.\d+)+", partes[0]):
                k = chave(partes[0])
                if k[:len(raiz)] == raiz:
                    valores.append((k, partes[1], partes[2] if len(partes) > 2 else ""))
    for k, tipo, valor in sorted(valores):
        if (proximo and k > pedido) or (not proximo and k == pedido):
            return "." + ".".join(map(str, k)) + "\n" + tipo + "\n" + valor + "\n"
    return None

estado, raiz = sys.argv[1], chave(sys.argv[2])
if len(sys.argv) > 4:
    print(responder(estado, raiz, sys.argv[3] == "-n", sys.argv[4]) or "", end="")
    sys.exit()
for comando in sys.stdin:
    comando = comando.strip()
    if comando == "PING":
        resposta = "PONG\n"
    elif comando in ("get", "getnext"):
        resposta = responder(estado, raiz, comando == "getnext", sys.stdin.readline()) or "NONE\n"
    elif comando == "set":
        sys.stdin.readline(); sys.stdin.readline()
        resposta = "not-writable\n"
    else:
        continue
    sys.stdout.write(resposta)
    sys.stdout.flush()
