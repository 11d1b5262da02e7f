#!/usr/bin/env python3
# Faz as vezes da página web de uma impressora de rede: serve os arquivos de www/ da impressora
# na porta 80 do seu endereço, trocando {{CHAVE}} pelo valor atual no arquivo de estado.
# Uso: web.py ENDERECO PASTA_DA_IMPRESSORA ARQUIVO_DE_ESTADO
import os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

endereco, pasta, arquivo_estado = sys.argv[1], os.path.realpath(sys.argv[2]), sys.argv[3]
www = os.path.join(pasta, "www")
tipos = {".html": "text/html", ".htm": "text/html", ".xml": "text/xml", ".json": "application/json"}

def estado():
    valores = {}
    with open(arquivo_estado, encoding="utf-8") as f:
        for linha in f:
            partes = linha.strip().split(None, 2)
            if len(partes) >= 2 and not partes[0].startswith("#"):
                valores[partes[0]] = partes[2] if len(partes) > 2 else ""
    return valores

class Pagina(BaseHTTPRequestHandler):
    def do_GET(self):
        nome = self.path.split("?")[0].lstrip("/") or "index.html"
        arquivo = os.path.realpath(os.path.join(www, nome))
        if not arquivo.startswith(www + os.sep) or not os.path.isfile(arquivo):
            self.send_error(404)
            return
        with open(arquivo, encoding="utf-8") as f:
            valores = estado()
            corpo = re.sub(r"\{\{([^{}]+)\}\}", lambda m: valores.get(m.group(1), m.group(0)), f.read()).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", tipos.get(os.path.splitext(arquivo)[1], "text/plain") + "; charset=utf-8")
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

ThreadingHTTPServer((endereco, 80), Pagina).serve_forever()
