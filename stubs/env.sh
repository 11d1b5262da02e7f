#!/usr/bin/env bash
# Faz as vezes da rede do cliente: o namespace de rede "obnevia" (sem rota para fora), com as
# impressoras de teste (stubs/printer) e o servidor da plataforma (stubs/api) rodando dentro dele.
# Uso (como root): stubs/env.sh up | down | run CMD... | test | desktop | service
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
NS=obnevia
RUN=/run/obnevia
PY=/usr/bin/python3
[ -x "$PY" ] || PY="$(command -v python3)"
export PATH="$ROOT/stubs/bin:$PATH"   # cmd.exe do stand-in (stubs/bin) para os programas no namespace
export OBNEVIA_SPOOL_DIR="${OBNEVIA_SPOOL_DIR:-/tmp/obnevia-spool}"   # filas do spooler (stubs/winspool)

ns_up() { [ -e "/run/netns/$NS" ]; }
vivo() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
# Um up/down por vez (vários comandos "run" podem subir o namespace juntos); filhos fecham o fd 9.
trava() { exec 9<"$ROOT/stubs/env.sh"; flock 9; }

# Inicia "$@" em segundo plano dentro do namespace, com pid em $RUN/$1.pid e log em $RUN/$1.log.
iniciar() {
    local nome=$1; shift
    vivo "$RUN/$nome.pid" && return 0
    setsid ip netns exec "$NS" "$@" >"$RUN/$nome.log" 2>&1 </dev/null 9<&- &
    echo $! >"$RUN/$nome.pid"
}

up() {
    trava
    mkdir -p "$RUN" "/etc/netns/$NS" "$OBNEVIA_SPOOL_DIR/HP LaserJet Pro M404dn"
    printf '127.0.0.1 localhost api.teste.br\n::1 localhost\n' >"/etc/netns/$NS/hosts"
    if ! ns_up; then
        ip netns add "$NS"
        # O par veth fica todo dentro do namespace: nada sai dele.
        ip -n "$NS" link add obv0 type veth peer name obv1
        ip -n "$NS" addr add 10.77.0.10/24 dev obv0
        ip -n "$NS" link set lo up
        ip -n "$NS" link set obv1 up
        ip -n "$NS" link set obv0 up
    fi
    local p nome ip_imp raiz conf portas=()
    for p in "$ROOT"/stubs/printer/*/snmpd.conf; do
        p="$(dirname "$p")"; nome="$(basename "$p")"
        ip_imp="$(sed -n 's/^agentaddress udp:\([0-9.]*\):161.*/\1/p' "$p/snmpd.conf")"
        ip -n "$NS" addr show dev obv0 | grep " $ip_imp/" >/dev/null || ip -n "$NS" addr add "$ip_imp/24" dev obv0
        # O ping do Mono resolve o nome do endereço: cada impressora tem o seu no hosts do namespace.
        echo "$ip_imp $nome" >>"/etc/netns/$NS/hosts"
        mkdir -p "$RUN/$nome"
        conf="$RUN/$nome/snmpd.conf"
        # O estado editável (contadores etc.) fica em $RUN/<impressora>/estado.txt, copiado no primeiro up.
        [ -f "$RUN/$nome/estado.txt" ] || cp "$p/estado.txt" "$RUN/$nome/estado.txt"
        printf 'rocommunity public\ndontLogTCPWrappersConnects yes\n' >"$conf"
        # Um "pass_persist" por subárvore (7 primeiros números) que os OIDs do estado usam.
        for raiz in $(grep -oE '^\.?1(\.[0-9]+){6,}' "$p/estado.txt" | sed 's/^\.//' | cut -d. -f1-7 | sort -u); do
            echo "pass_persist .$raiz $PY $ROOT/stubs/printer/snmp-pass.py $RUN/$nome/estado.txt .$raiz" >>"$conf"
        done
        if ! vivo "$RUN/$nome/snmpd.pid"; then
            # Só os módulos de um agente de impressora: sistema, interfaces e os "pass_persist".
            SNMP_PERSISTENT_DIR="$RUN/$nome" ip netns exec "$NS" snmpd -C -c "$p/snmpd.conf,$conf" -m '' \
                -I system_mib,snmp_mib,vacm_conf,vacm_vars,pass_persist,interface,ifTable,ifXTable \
                -p "$RUN/$nome/snmpd.pid" -Lf "$RUN/$nome/snmpd.log" 9<&-
        fi
        iniciar "$nome-web" "$PY" "$ROOT/stubs/printer/web.py" "$ip_imp" "$p" "$RUN/$nome/estado.txt"
        portas+=("$ip_imp:80")
    done
    if [ -f "$ROOT/stubs/api/server.py" ]; then
        iniciar api "$PY" "$ROOT/stubs/api/server.py"
        portas+=("127.0.0.1:8080")
    fi
    semear_registro
    # Espera as páginas das impressoras e a API aceitarem conexões.
    for p in "${portas[@]}"; do
        for _ in $(seq 50); do
            ip netns exec "$NS" bash -c "echo >/dev/tcp/${p/:/\/}" 2>/dev/null && break
            sleep 0.1
        done
    done
    exec 9<&-
}

# Grava no registro do Mono (lido pelo desktop e, pelo stubs/Registry, pelo serviço) só as URLs que
# apontam para esta máquina; a ApiUrl vai sem porta (80) porque o slug só é extraído de ".br/SLUG/".
semear_registro() {
    "$PY" - "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/lorrerel/obnevia" <<'FIM'
import os, sys, xml.etree.ElementTree as ET
pasta = sys.argv[1]; arq = os.path.join(pasta, "values.xml"); os.makedirs(pasta, exist_ok=True)
raiz = ET.parse(arq).getroot() if os.path.exists(arq) else ET.Element("values")
for nome, url in (("ApiUrl", "http://api.teste.br/empresa-exemplo/receberInfos"),
                  ("ModelsUrl", "http://api.teste.br:8080/modelos.json"),
                  ("UpdateUrl", "http://api.teste.br:8080/update-info.json")):
    for v in raiz.findall("value[@name='%s']" % nome): raiz.remove(v)
    ET.SubElement(raiz, "value", name=nome, type="string").text = url
ET.ElementTree(raiz).write(arq, encoding="unicode")
FIM
}

down() {
    trava
    local f
    for f in "$RUN"/*.pid "$RUN"/*/snmpd.pid; do
        [ -f "$f" ] && kill "$(cat "$f")" 2>/dev/null || true
    done
    for f in "$RUN"/*.pid "$RUN"/*/snmpd.pid; do
        for _ in $(seq 50); do vivo "$f" || break; sleep 0.1; done
    done
    ns_up && ip netns del "$NS"
    rm -rf "$RUN" "/etc/netns/$NS"
}

# Sobe a tela virtual :99 do Xvfb dentro do namespace e espera o seu socket.
tela() {
    iniciar xvfb Xvfb :99 -screen 0 1280x900x24 -nolisten tcp
    for _ in $(seq 50); do [ -S /tmp/.X11-unix/X99 ] && break; sleep 0.1; done
}

# Roda um comando dentro do namespace, mantendo o diretório e o ambiente atuais.
run() {
    ns_up || up
    exec ip netns exec "$NS" "$@"
}

cmd="${1:-}"; shift || true
case "$cmd" in
    up) up ;;
    down) down ;;
    run) run "$@" ;;
    desktop)
        # O aplicativo desktop (Mono) dentro do namespace, na tela virtual :99 do Xvfb.
        # Para ver a tela: import -window root -display :99 /tmp/tela.png
        cd "$ROOT"
        dotnet build 003_ObneVia
        up
        tela
        # Impressoras instaladas que o stand-in do WMI (stubs/Wmi) informa
        export OBNEVIA_WMI_JSON="${OBNEVIA_WMI_JSON:-$ROOT/stubs/Wmi/printers.json}"
        # Fontes do Windows que os formulários pedem (stubs/fonts.conf)
        export FONTCONFIG_FILE="$ROOT/stubs/fonts.conf"
        DISPLAY=:99 exec ip netns exec "$NS" mono 003_ObneVia/bin/Debug/net48/ObneVia.exe
        ;;
    service)
        # O serviço (002_Service) dentro do namespace, com o log no console.
        cd "$ROOT"
        dotnet build 002_Service
        up
        exec ip netns exec "$NS" dotnet 002_Service/bin/Debug/net10.0/ObneViaService.dll
        ;;
    test)
        cd "$ROOT"
        dotnet build tests/ObneVia.Tests
        up
        rc=0
        ip netns exec "$NS" dotnet test tests/ObneVia.Tests --no-build || rc=$?
        # Testes do aplicativo desktop: no Mono, com o xunit.console do pacote xunit.runner.console,
        # na tela :99 do Xvfb (os formulários precisam dela), um teste por vez: o WinForms do Mono e a
        # libgdiplus não aceitam formulários criados ao mesmo tempo em várias threads.
        dotnet build tests/ObneVia.Desktop.Tests
        pacotes="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
        tela
        DISPLAY=:99 FONTCONFIG_FILE="$ROOT/stubs/fonts.conf" ip netns exec "$NS" mono "$pacotes/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            tests/ObneVia.Desktop.Tests/bin/Debug/net48/ObneVia.Desktop.Tests.dll -parallel none || rc=$?
        exit $rc
        ;;
    *) echo "uso: $0 up|down|run CMD...|test|desktop|service" >&2; exit 2 ;;
esac
